using System.Text.Json;

namespace BackEnd.Tests.NfcHw;

/// <summary>
/// The simulated NFC reader is chosen by a process-wide environment variable, so every test that
/// uses it runs in this collection, one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class NortavioReader
{
    public const string Name = "NORTAVIO reader";

    /// <summary>
    /// Writes a reader setting of its own for this test (the stand-in reads each file once a
    /// process) and points NORTAVIO_READER at it.
    /// </summary>
    public static void Use(string test, object reader)
    {
        string path = Path.Combine(Path.GetTempPath(), $"nortavio-{test}-{Environment.ProcessId}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(reader));
        Environment.SetEnvironmentVariable("NORTAVIO_READER", path);
    }

    public static object Tag(string uid, string name, byte[]? data = null, byte[]? security = null, string[]? passwords = null, string registers = "") =>
        new { uid, name, handlerType = 3, blockSize = 4, blockCount = 512, data = Convert.ToHexString(data ?? []),
              blockSecurity = Convert.ToHexString(security ?? []), passwords = passwords ?? [], registers };
}
