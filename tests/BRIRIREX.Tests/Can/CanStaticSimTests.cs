/*
 * Tests CanStaticSim, which serves the SDOs named in its settings with values it presets itself.
 * Also tests LogicalSdo's byte encoding and SdoReadResult's CANopen abort descriptions.
 */
using BRIRIREX.Can;
using Microsoft.Extensions.Options;

namespace BRIRIREX.Tests.Can;

public class CanStaticSimTests
{
    /// <summary>
    /// Index and subindex are hex strings here without 0x; the reads below address the same entries
    /// as 0x6600 and 0x0A.
    /// </summary>
    private static CanStaticSim CreateSim() => new(Options.Create(new CanStaticSimSettings
    {
        SDOs =
        [
            new SdoDefinition("Status", 5, "6600", "01", SdoAccessType.ReadOnly, SdoDataType.Signed8),
            new SdoDefinition("Temperature", 5, "6600", "0A", SdoAccessType.ReadOnly, SdoDataType.Float32),
            new SdoDefinition("Name", 5, "1008", "00", SdoAccessType.ReadOnly, SdoDataType.String),
        ]
    }));

    [Fact]
    public void ServesTheConfiguredSdosWithTheirPresetValues()
    {
        using var sim = CreateSim();
        sim.Open();

        var status = new LogicalSdo("Status", 5, 0x6600, 1, SdoAccessType.ReadOnly, SdoDataType.Signed8);
        sim.ReadSdo(5, 0x6600, 1).Data.CopyTo(status.Data, 0);
        // The settings give no values, so -111, 276.3 and the string below are the simulator's own
        // presets.
        Assert.Equal((sbyte)-111, status.GetData<sbyte>());

        var temperature = new LogicalSdo("Temperature", 5, 0x6600, 0x0A, SdoAccessType.ReadOnly, SdoDataType.Float32);
        var result = sim.ReadSdo(5, 0x6600, 0x0A);
        Assert.False(result.HasError);
        // A Float32 SDO answers with exactly four bytes.
        Assert.Equal(4, result.Data.Length);
        result.Data.CopyTo(temperature.Data, 0);
        Assert.Equal(276.3f, temperature.GetData<float>());

        var name = new LogicalSdo("Name", 5, 0x1008, 0, SdoAccessType.ReadOnly, SdoDataType.String);
        sim.ReadSdo(5, 0x1008, 0).Data.CopyTo(name.Data, 0);
        Assert.Equal("A test string", name.GetData<string>());
    }

    [Fact]
    public void RefusesReadsWhenClosedOrForAnUnknownSdo()
    {
        using var sim = CreateSim();
        var changes = new List<bool>();
        sim.IsOpenChanged += (_, open) => changes.Add(open);

        // Reads throw before Open, for an unconfigured subindex while open, and again after Close.
        // IsOpenChanged fires once per state change.
        Assert.Throws<Exception>(() => sim.ReadSdo(5, 0x6600, 1));
        sim.Open();
        Assert.Throws<Exception>(() => sim.ReadSdo(5, 0x6600, 2));
        sim.Close();
        Assert.Throws<Exception>(() => sim.ReadSdo(5, 0x6600, 1));
        Assert.Equal([true, false], changes);
    }
}

public class LogicalSdoTests
{
    [Fact]
    public void GetDataTakesOnlyTheExactTypeOfTheDataType()
    {
        var sdo = new LogicalSdo("Pressure", 5, 0x6600, 2, SdoAccessType.ReadOnly, SdoDataType.Unsigned16);
        sdo.SetData((ushort)0x1234);

        Assert.Equal(2, sdo.DataLength);
        // Little-endian: 0x1234 is stored as 0x34 then 0x12, and 0x1234 is 4660.
        Assert.Equal(new byte[] { 0x34, 0x12 }, sdo.Data[..2]);
        Assert.Equal((ushort)4660, sdo.GetData<ushort>());
        // Asking for int throws even though a ushort would fit, because the requested type must
        // match Unsigned16 exactly.
        Assert.Throws<InvalidCastException>(() => sdo.GetData<int>());
    }

    [Fact]
    public void SdoReadResultNamesTheCanOpenAbort()
    {
        var known = new SdoReadResult([], 0x0609_0011);
        Assert.True(known.HasError);
        Assert.Equal("subindex does not exist", known.Error.Description);

        var unknown = new SdoReadResult([], 0x1234);
        Assert.Equal("Unknown error code: 0x1234", unknown.Error.Description);
        // An error code of 0 means no error.
        Assert.False(new SdoReadResult([1], 0).HasError);
    }
}
