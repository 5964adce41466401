using BRIRIREX.Can;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BRIRIREX.Tests.Can;

/// <summary>
/// The client starts the legacy host itself (HostExe), which loads the cancomm stand-in and serves
/// the dictionary file named by CANCOMM_DICTIONARY. The host listens on its default port, so these
/// tests share one collection that runs alone.
/// </summary>
[Collection(LegacyHostCollection.Name)]
public class LegacyCanCommClientTests
{
    [Fact]
    public void OpenReadsSdosThroughTheHostAndCloseStopsIt()
    {
        using var dictionary = new DictionaryFile("5 0x6600 0x04 u8 3\n5 0x2000 0x01 f32 -12.5 # comment\n5 0x1008 0 str F70H\n");
        using var client = LegacyHostCollection.CreateClient();

        client.Open();
        Assert.True(client.IsOpen);

        var type = new LogicalSdo("Type", 5, 0x6600, 4, SdoAccessType.ReadOnly, SdoDataType.Unsigned8);
        var result = client.ReadSdo(5, 0x6600, 4);
        Assert.False(result.HasError);
        Assert.Equal(new byte[] { 3 }, result.Data);
        result.Data.CopyTo(type.Data, 0);
        Assert.Equal((byte)3, type.GetData<byte>());

        var temperature = new LogicalSdo("Temp", 5, 0x2000, 1, SdoAccessType.ReadOnly, SdoDataType.Float32);
        client.ReadSdo(5, 0x2000, 1).Data.CopyTo(temperature.Data, 0);
        Assert.Equal(-12.5f, temperature.GetData<float>());

        var name = new LogicalSdo("Name", 5, 0x1008, 0, SdoAccessType.ReadOnly, SdoDataType.String);
        client.ReadSdo(5, 0x1008, 0).Data.CopyTo(name.Data, 0);
        Assert.Equal("F70H", name.GetData());

        var missing = client.ReadSdo(5, 0x7777, 1);
        Assert.True(missing.HasError);
        Assert.Empty(missing.Data);
        Assert.Equal("object does not exist in object directory", missing.Error.Description);

        var host = LegacyHostCollection.RunningHosts().Single();
        client.Close();
        Assert.False(client.IsOpen);
        Assert.True(host.WaitForExit(5000));
    }

    [Fact]
    public void OpenWithoutDictionaryFileFailsAndStaysClosed()
    {
        using var dictionary = new DictionaryFile("");
        File.Delete(dictionary.Path);
        using var client = LegacyHostCollection.CreateClient();

        var error = Assert.Throws<QDCanException>(client.Open);
        Assert.Contains("Node or device not found", error.Message);
        Assert.False(client.IsOpen);
        Assert.Throws<QDCanNotOpenException>(() => client.ReadSdo(5, 0x6600, 4));
        client.Close();
    }

    [Fact]
    public void ConnectsToTheConfiguredHostAndStopsTheStartedHostWhenThatFails()
    {
        using var dictionary = DictionaryFile.Default();
        // The legacy host listens on 127.0.0.1 alone; another loopback address refuses.
        using var client = LegacyHostCollection.CreateClient(new() { Host = "127.0.0.2", ConnectTimeoutMs = 500 });

        Assert.Throws<TimeoutException>(client.Open);
        Assert.Single(LegacyHostCollection.RunningHosts());
        client.Close();
        Assert.Empty(LegacyHostCollection.RunningHosts());
    }

    [Fact]
    public void AResponseAfterItsTimeoutReachesNoLaterRequest()
    {
        using var dictionary = new DictionaryFile("5 0x6600 0x02 i8 1\n5 0x6600 0x04 u8 3\n");
        using var client = LegacyHostCollection.CreateClient(new() { SendCommandTimeoutMs = 500 });
        client.Open();

        dictionary.BlockReads();
        Assert.Throws<QDCanNotOpenException>(() => client.ReadSdo(5, 0x6600, 4));
        var unblock = Task.Run(() => { Thread.Sleep(300); dictionary.Unblock(); });
        // The late answer to the timed-out read (3) is not taken for this one.
        Assert.Throws<QDCanNotOpenException>(() => client.ReadSdo(5, 0x6600, 2));
        unblock.Wait();

        client.Open();
        Assert.Equal(new byte[] { 1 }, client.ReadSdo(5, 0x6600, 2).Data);
        client.Close();
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public class LegacyHostCollection
{
    public const string Name = "Legacy host on its default port";

    public static string HostExe => Path.Combine(AppContext.BaseDirectory, "LegacyHost", "BRIRIREX.Can.LegacyHost");

    public static LegacyCanCommClient CreateClient(LegacyCanCommClientSettings? settings = null)
    {
        settings ??= new();
        settings.HostExe = HostExe;
        return new(NullLogger<LegacyCanCommClient>.Instance, Options.Create(settings));
    }

    public static System.Diagnostics.Process[] RunningHosts() =>
        System.Diagnostics.Process.GetProcessesByName("BRIRIREX.Can.LegacyHost");
}

/// <summary>
/// A cancomm dictionary file in the temp folder, named to the stand-in through CANCOMM_DICTIONARY.
/// </summary>
public sealed class DictionaryFile : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".txt");

    public DictionaryFile(string text)
    {
        // A host left by a failed test would be reused by the next client, with the old file.
        foreach (var host in LegacyHostCollection.RunningHosts())
            host.Kill();
        File.WriteAllText(Path, text);
        Environment.SetEnvironmentVariable("CANCOMM_DICTIONARY", Path);
    }

    /// <summary>
    /// The shipped default dictionary: a Cryomech RTU compressor.
    /// </summary>
    public static DictionaryFile Default() =>
        new(File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "cancomm-dictionary.txt")));

    public void Dispose() => File.Delete(Path);

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string path, uint mode);

    /// <summary>
    /// A named pipe in place of a file: whoever opens it waits for the other end.
    /// </summary>
    public static void MakeFifo(string path) => Assert.Equal(0, mkfifo(path, 0x1B6));

    /// <summary>
    /// The stand-in's next read waits, holding the host, until <see cref="Unblock"/>.
    /// </summary>
    public void BlockReads()
    {
        File.Move(Path, Path + ".kept");
        MakeFifo(Path);
    }

    /// <summary>
    /// The waiting read gets the file's text, and the file is a plain one again.
    /// </summary>
    public void Unblock()
    {
        using var fifo = new FileStream(Path, FileMode.Open, FileAccess.Write);
        File.Move(Path + ".kept", Path, true);
        fifo.Write(File.ReadAllBytes(Path));
    }
}
