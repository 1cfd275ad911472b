using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PCFirmwareLoader;
using Xunit;
using Device = BootLoaderDevice.BootLoaderDevice;

/// <summary>
/// The project's code with the bootloader stand-in as its peer on 127.0.0.1. Every loader is
/// pointed there by Connect before any other request.
/// </summary>
public class DeviceTests : IDisposable
{
    readonly Device device = new Device("127.0.0.1");
    readonly BootLoaderInterface loader = new BootLoaderInterface();

    public DeviceTests()
    {
        device.Start();
    }

    public void Dispose()
    {
        device.Dispose();
    }

    static MicrochipHexRecord Hex(byte type, UInt16 address, params byte[] data)
    {
        Byte[] record = new Byte[data.Length + 5];
        record[0] = (byte)data.Length;
        record[1] = (byte)(address >> 8);
        record[2] = (byte)address;
        record[3] = type;
        data.CopyTo(record, 4);
        byte sum = 0;
        for (int i = 0; i < record.Length - 1; i++)
            sum += record[i];
        record[record.Length - 1] = (byte)-sum;
        return new MicrochipHexRecord { record = record };
    }

    [Fact]
    public async Task Connect_ReadsTheBootInfoInReplyOrder()
    {
        device.ProgId = 11;
        device.HardwareId = 22;
        device.VersionMajor = 33;
        device.VersionMinor = 44;
        device.FirmwareId = 55;

        BootInfo info = await loader.Connect("127.0.0.1");

        Assert.Equal(Device.LoaderVersionMajor, info.LoaderVersionMajor);
        Assert.Equal(Device.LoaderVersionMinor, info.LoaderVersionMinor);
        Assert.Equal(11, info.BoardProgId);
        Assert.Equal(22, info.BoardHardId);
        Assert.Equal(33, info.BoardVersionMajor);
        Assert.Equal(44, info.BoardVersionMinor);
        Assert.Equal(55, info.BoardFirmId);
    }

    [Fact]
    public async Task HexRecordsAndPagesMakeTheImageWhoseCrcChecks()
    {
        await loader.Connect("127.0.0.1");
        await loader.EraseFlash();

        // "123456789" at 0x00010000: five bytes by hex records behind an 04 record, four by a page.
        await loader.ProgramFlash(Hex(0x04, 0, 0x00, 0x01));
        await loader.ProgramFlash(Hex(0x00, 0x0000, (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5'));
        await loader.WriteFlashPage(new FlashPageRecord { record = new Byte[] { 0x05, 0x00, 0x01, 0x00, (byte)'6', (byte)'7', (byte)'8', (byte)'9' } });

        // 0x31C3 is this CRC's check value for "123456789".
        Assert.True(await loader.ReadCRC(0x31C3, 0x00010000, 9));
        Assert.False(await loader.ReadCRC(0x31C4, 0x00010000, 9));
    }

    [Fact]
    public async Task FlashSettingsLandHighByteFirst()
    {
        await loader.Connect("127.0.0.1");

        await loader.WriteFlashSettings(5, 0x0102, 3, 0x01020304, 0x0A0B0C0D, 0x11121314);
        Assert.Equal(5, device.ProgId);
        Assert.Equal(0x0102, device.PageCount);
        Assert.Equal(3, device.Remaining);
        Assert.Equal(0x01020304u, device.FirmwareId);
        Assert.Equal(0x0A0B0C0Du, device.VersionMajor);
        Assert.Equal(0x11121314u, device.VersionMinor);

        await loader.WriteFullFlashSettings(6, 0x0203, 4, 0x05060708, 1, 2, 0x21222324, 0x31323334, 0x7F000001, 0xFFFFFF00, 6234);
        Assert.Equal(6, device.ProgId);
        Assert.Equal(0x05060708u, device.FirmwareId);
        Assert.Equal(0x21222324u, device.HardwareId);
        Assert.Equal(0x31323334u, device.SerialNumber);
        Assert.Equal(0x7F000001u, device.Ip);
        Assert.Equal(0xFFFFFF00u, device.Subnet);
        Assert.Equal(6234u, device.SettingsPort);
    }

    [Fact]
    public async Task SoftReset_ReachesTheDevice()
    {
        await loader.Connect("127.0.0.1");
        await loader.SoftReset();

        Assert.True(SpinWait.SpinUntil(() => device.Resets == 1, 2000));
    }

    [Fact]
    public async Task ControlBytesSurviveTheStuffingBothWays()
    {
        await loader.Connect("127.0.0.1");

        // SOH, DLE and EOT in the payload; this request's CRC is 0x4810, and that of the boot
        // info reply below (loader version 1.2) is 0x1095.
        await loader.WriteFlashSettings(0x01, 0x0010, 0x04, 0x10, 30, 72);
        BootInfo info = await loader.Connect("127.0.0.1");

        Assert.Equal(0x0010, device.PageCount);
        Assert.Equal(0x04, device.Remaining);
        Assert.Equal(0x01, info.BoardProgId);
        Assert.Equal(30, info.BoardVersionMajor);
        Assert.Equal(72, info.BoardVersionMinor);
        Assert.Equal(0x10, info.BoardFirmId);
    }

    [Fact]
    public async Task NoPeer_AndAReplyToAnotherCommand_AreErrors()
    {
        device.Dispose();
        Exception none = await Assert.ThrowsAsync<Exception>(() => loader.Connect("127.0.0.1"));
        Assert.Equal("No response from target ip address.", none.Message);

        using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, Device.Port)))
        {
            Task answer = Task.Run(() =>
            {
                IPEndPoint from = null;
                peer.Receive(ref from);
                Byte[] reply = Device.Frame(new Byte[] { 2 });
                peer.Send(reply, reply.Length, from);
            });
            Exception wrong = await Assert.ThrowsAsync<Exception>(() => loader.Connect("127.0.0.1"));
            Assert.Equal("Response type does not match sent message.", wrong.Message);
            await answer;
        }
    }

    static string Log(MainForm form)
    {
        return form.Controls["txtLog"].Text;
    }

    static async Task<MainForm> ConnectedForm()
    {
        // No message loop runs here to take the awaits' continuations back to the form's thread.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        MainForm form = new MainForm();
        form.Controls["txtIp"].Text = "127.0.0.1";
        await form.ConnectBoard();
        return form;
    }

    [Fact]
    public async Task MainForm_ProgramsTheBuiltInFirmware()
    {
        FirmwareDataFileHeader h = FirmwareData.FromAssembly().header;
        MainForm form = await ConnectedForm();

        await form.ProgramBoard();

        Assert.Contains("Programming done.", Log(form));
        Assert.Equal(h.programCRC, device.MemoryCrc(h.programStartAddress, h.programLength));
        Assert.Equal(h.progId, device.ProgId);
        Assert.Equal(h.numFullPages, device.PageCount);
        Assert.Equal(h.bytesRemaining, device.Remaining);
        Assert.Equal(h.firmwareId, device.FirmwareId);
        Assert.Equal(h.vmajor, device.VersionMajor);
        Assert.Equal(h.vminor, device.VersionMinor);
    }

    [Fact]
    public async Task MainForm_WithAdvancedSettings_WritesFullSettingsResetsAndCounts()
    {
        MainForm form = await ConnectedForm();
        form.advanced.ApplyAdvancedSettings = true;
        form.advanced.AutoResetAndIncrementSerialNumber = true;
        form.advanced.hardwareId = 77;
        form.advanced.SerialNumber = 1000;
        form.Controls["txtSubnet"].Text = "255.255.0.0";

        await form.ProgramBoard();

        Assert.Contains("Programming done.", Log(form));
        Assert.Equal(77u, device.HardwareId);
        Assert.Equal(1000u, device.SerialNumber);
        Assert.Equal(0x7F000001u, device.Ip);
        Assert.Equal(0xFFFF0000u, device.Subnet);
        Assert.Equal(6234u, device.SettingsPort);
        Assert.True(SpinWait.SpinUntil(() => device.Resets == 1, 2000));
        Assert.Equal(1001u, form.advanced.SerialNumber);
    }

    [Fact]
    public async Task MainForm_WrongProgramCrc_EndsWithACrcErrorAndNoSettings()
    {
        FirmwareData data = FirmwareData.FromAssembly();
        data.header.programCRC ^= 1;
        string file = System.IO.Path.GetTempFileName();
        data.ToFile(file);
        MainForm form = await ConnectedForm();

        form.OpenFirmware(file);
        await form.ProgramBoard();

        Assert.Contains("CRC error", Log(form));
        Assert.Equal(0u, device.FirmwareId);
        System.IO.File.Delete(file);
    }
}
