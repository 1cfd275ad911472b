using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using PCFirmwareLoader;
using Xunit;

// Forms under Mono, and the device's port, do not share well: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FormAndFileTests
{
    [Fact]
    public void AdvancedSettingsForm_AppliesWhileOpenAndTracksTheSettings()
    {
        AdvancedSettings advanced = new AdvancedSettings();
        AdvancedSettingsForm form = new AdvancedSettingsForm(advanced);

        form.Show();
        Assert.True(advanced.ApplyAdvancedSettings);

        ((NumericUpDown)form.Controls["nudSerial"]).Value = 1234;
        ((NumericUpDown)form.Controls["nudHardId"]).Value = 56;
        ((CheckBox)form.Controls["chkAuto"]).Checked = true;
        Assert.Equal(1234u, advanced.SerialNumber);
        Assert.Equal(56u, advanced.HardwareId);
        Assert.True(advanced.AutoResetAndIncrementSerialNumber);

        advanced.SerialNumber = 99;
        Assert.Equal(99m, ((NumericUpDown)form.Controls["nudSerial"]).Value);

        NumericUpDown serial = (NumericUpDown)form.Controls["nudSerial"];
        NumericUpDown hardId = (NumericUpDown)form.Controls["nudHardId"];
        serial.Value = serial.Maximum;
        hardId.Value = hardId.Maximum;
        Assert.Equal(UInt32.MaxValue, advanced.SerialNumber);
        Assert.Equal(UInt32.MaxValue, advanced.HardwareId);

        form.Close();
        Assert.False(advanced.ApplyAdvancedSettings);
    }

    [Fact]
    public void FirmwareData_GoesThroughAFileUnchanged()
    {
        FirmwareData data = new FirmwareData();
        data.header.programCRC = 0x1234;
        data.header.firmwareId = 0x01020304;
        data.hexRecords.Add(new MicrochipHexRecord { record = new Byte[] { 1, 0, 0, 0, 0xAA, 0x55 } });
        data.pageRecords.Add(new FlashPageRecord { record = new Byte[] { 0, 0x10, 0, 0, 7, 8 } });
        string file = Path.GetTempFileName();

        data.ToFile(file);
        FirmwareData read = FirmwareData.FromFile(file);

        Assert.Equal(0x1234, read.header.programCRC);
        Assert.Equal(0x01020304u, read.header.firmwareId);
        Assert.Equal(data.hexRecords[0].record, read.hexRecords[0].record);
        Assert.Equal(data.pageRecords[0].record, read.pageRecords[0].record);
        File.Delete(file);
    }

    [Fact]
    public void FirmwareData_BuiltInFirmwareAgreesWithItsHeader()
    {
        FirmwareData data = FirmwareData.FromAssembly();
        int bytes = 0;
        foreach (FlashPageRecord page in data.pageRecords)
            bytes += page.record.Length - 4;

        Assert.Equal((uint)data.pageRecords.Count, data.header.numFlashRecords);
        Assert.Equal(data.header.programLength, (uint)bytes);
        Assert.Equal(bytes / 256, data.header.numFullPages);
        Assert.Equal(bytes % 256, data.header.bytesRemaining);
    }

    [Fact]
    public void FirmwareData_RefusesAnotherSerializedType()
    {
        string file = Path.GetTempFileName();
        using (FileStream stream = File.OpenWrite(file))
            new BinaryFormatter().Serialize(stream, new Version(1, 2));

        Assert.Throws<SerializationException>(() => FirmwareData.FromFile(file));
        File.Delete(file);
    }
}
