using System.IO;
using System.Text;

namespace PelnoDex.App.Services;

/// <summary>Linhas de texto do protocolo do relay ("POSTO token pc", "OPERAR token pc", "GO", "OK", "ERR motivo"),
/// lidas byte a byte para não consumir o que vem depois (o túnel cifrado).</summary>
internal static class RelayLine
{
    public static async Task WriteAsync(Stream s, string line, CancellationToken ct)
    {
        await s.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), ct);
        await s.FlushAsync(ct);
    }

    public static async Task<string> ReadAsync(Stream s, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 4096)
        {
            if (await s.ReadAsync(one, ct) == 0) throw new EndOfStreamException("O relay fechou a ligação.");
            if (one[0] == '\n') return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
            bytes.Add(one[0]);
        }
        throw new InvalidDataException("Linha do relay demasiado longa.");
    }
}
