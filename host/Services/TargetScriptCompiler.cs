using System.Globalization;
using System.Text;

namespace Alrero.Offline.Host.Services;

public sealed record TargetScript(int InstructionCount, byte[] Image);

/// <summary>
/// The programmer's pre- and post-programming scripts, one instruction a line ("#" or "//" starts a comment):
/// <c>write ADDR VALUE</c>, <c>read ADDR</c>, <c>wait ADDR MASK VALUE [TIMEOUT_MS]</c>, <c>delay MS</c>,
/// <c>flm ALGORITHM erasechip|erase ADDR|program ADDR WORD</c> (an auxiliary flash algorithm of the chip's pack).
/// </summary>
public static class TargetScriptCompiler
{
    private static readonly string[] FlmFunctions = ["erasechip", "erase", "program"];

    public static IReadOnlyList<string> FindFlmAccesses(string? script)
        => Lines(script).Where(l => l.Words[0].Equals("flm", StringComparison.OrdinalIgnoreCase) && l.Words.Length > 1)
            .Select(l => l.Words[1]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Null for a script with no instruction; at most <paramref name="maxAlgorithms"/> FLM algorithms may be called.</summary>
    public static TargetScript? Compile(string? script, IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult> algorithms, int maxAlgorithms)
    {
        var used = new List<CmsisAuxiliaryAlgorithmBuildResult>();
        var code = new MemoryStream();
        var writer = new BinaryWriter(code);
        var count = 0;
        foreach (var (number, words) in Lines(script))
        {
            string Error(string message) => $"脚本第 {number} 行：{message}";
            uint Arg(int index) => index < words.Length && TryNumber(words[index], out var value) ? value
                : throw new InvalidDataException(Error(index < words.Length ? $"“{words[index]}”不是数字。" : $"“{words[0]}”缺少参数。"));
            void Expect(int min, int max)
            {
                if (words.Length - 1 < min || words.Length - 1 > max) throw new InvalidDataException(Error($"“{words[0]}”需要 {min}–{max} 个参数。"));
            }
            switch (words[0].ToLowerInvariant())
            {
                case "write": Expect(2, 2); writer.Write((byte)1); writer.Write(Arg(1)); writer.Write(Arg(2)); break;
                case "read": Expect(1, 1); writer.Write((byte)2); writer.Write(Arg(1)); break;
                case "wait": Expect(3, 4); writer.Write((byte)3); writer.Write(Arg(1)); writer.Write(Arg(2)); writer.Write(Arg(3)); writer.Write(words.Length > 4 ? Arg(4) : 1000u); break;
                case "delay": Expect(1, 1); writer.Write((byte)4); writer.Write(Arg(1)); break;
                case "flm":
                    if (words.Length < 3) throw new InvalidDataException(Error("flm 需要算法名和函数。"));
                    var function = Array.IndexOf(FlmFunctions, words[2].ToLowerInvariant());
                    if (function < 0) throw new InvalidDataException(Error($"FLM 函数“{words[2]}”未知，可用：{string.Join("、", FlmFunctions)}。"));
                    Expect(2 + function, 2 + function);
                    var algorithm = algorithms.FirstOrDefault(a => a.Name.Equals(words[1], StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException(Error($"算法“{words[1]}”未构建，请先选择包含它的芯片。"));
                    if (!used.Contains(algorithm)) used.Add(algorithm);
                    if (used.Count > maxAlgorithms) throw new InvalidDataException(Error($"一个脚本最多调用 {maxAlgorithms} 个 FLM 算法。"));
                    writer.Write((byte)5); writer.Write((byte)used.IndexOf(algorithm)); writer.Write((byte)function);
                    writer.Write(function > 0 ? Arg(3) : 0u); writer.Write(function > 1 ? Arg(4) : 0u);
                    break;
                default: throw new InvalidDataException(Error($"未知指令“{words[0]}”。"));
            }
            count++;
        }
        if (count == 0) return null;
        var image = new MemoryStream();
        var header = new BinaryWriter(image);
        header.Write("ATS1"u8); header.Write((ushort)count); header.Write((byte)used.Count);
        foreach (var a in used.Select(u => u.Algorithm))
        {
            foreach (var value in new[] { a.LoadAddress, (uint)a.Code.Length, a.Init, a.UnInit, a.EraseChip, a.EraseSector, a.ProgramPage, a.StaticBase, a.BufferAddress, a.StackPointer, a.PageSize })
                header.Write(value);
            header.Write(a.Code);
        }
        header.Write(code.ToArray());
        return new(count, image.ToArray());
    }

    private static IEnumerable<(int Number, string[] Words)> Lines(string? script)
    {
        var lines = (script ?? "").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            foreach (var marker in new[] { "#", "//" })
                if (line.IndexOf(marker, StringComparison.Ordinal) is >= 0 and var at) line = line[..at];
            var words = line.Split([' ', '\t', '\r', ','], StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0) yield return (i + 1, words);
        }
    }

    public static bool TryNumber(string text, out uint value)
        => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
            : uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
}
