/*
 * Exercises the Obvavia serial library against scripted fakes and the simulated devices. Most
 * tests give a ScriptedSerialFake a function from each sent line to its reply, where null leaves
 * the line unanswered so the read times out. They then check both what the library returned and
 * the lines the fake recorded in Sent. The text-reply tests drive DeviceConnection and its
 * response converter, and the hex tests parse one shared Intel HEX text that the STM32 update
 * tests reuse as their image. The last test opens Motion 2 and Heater 2 devices on simulated pty
 * ports and checks that disposing them lets the garbage collector reclaim them.
 */
using Obvavia;
using Obvavia.Motion2;
using Obvavia.Update;
using Obvavia.Update.Legacy;
using Xunit;

namespace LinLab3.Tests.Library;

/// <summary>Motion 2 style text replies through DeviceConnection and ResponseConverter.</summary>
public class LibraryTextReplyTests
{
    // A V record: 16 tokens separated by spaces and tabs, "\r" line end (the fake strips it on read
    // as SerialPort does).
    private const string VRecord = "12345 -678 90000 0\t1 12.5 3 1 10.5 20 30.25 0 2 4000000000 1\t1A2B\r";

    /// <summary>
    /// Keys must match the sent line exactly, arguments joined by TAB, so a line built any other
    /// way gets no reply and times out.
    /// </summary>
    private static ScriptedSerialFake Motion2() => new(cmd => cmd switch
    {
        "V" => VRecord,
        "VER" => "3.82\r",
        "JOYSCALES" => "1.5\t0.25\r",
        "CURRENT X" => "300 150\r",
        "ABS\t100\t200\t300" => "A\r",
        "PNTGOTO\t99" => "E,5\r",
        "W8KE" => "E,1\r",
        _ => null, // unanswered: ReadLine times out
    });

    [Fact]
    public void VRecord_ParsedIntoVolatileInfo()
    {
        using var connection = new DeviceConnection(Motion2());

        IResponseConverter? response = connection.SendLineGetResponse("V");

        Assert.NotNull(response);
        Assert.False(response!.IsError);
        Assert.False(response.IsAcknowledge);
        // Spaces and tabs both separate tokens, so the two TABs inside the record still give 16
        // tokens, numbered 0 to 15.
        Assert.Equal(16, response.Count);
        Assert.Equal(-678, response.GetArgument<int>(1));
        // Token 15 is "1A2B", read as hex: 0x1A2B, which is 6699.
        Assert.Equal(0x1A2Bu, response.GetHex(15));

        // By the values asserted below, X, Y, Z and A are tokens 0 to 3, Angle is token 5,
        // ZPercent is token 10 and AxesSettingsHash is token 15.
        var info = new M2VolatileInfo(response);
        Assert.Equal(new[] { 12345, -678, 90000, 0 }, new[] { info.X, info.Y, info.Z, info.A });
        Assert.True(info.ApproachEnabled);
        Assert.Equal(12.5, info.Angle);
        Assert.True(info.XLowerLimit && info.XUpperLimit);
        Assert.False(info.XAxisEnabled);
        Assert.True(info.IsMoving);
        Assert.Equal(30.25, info.ZPercent);
        // 4000000000 is above int.MaxValue (2147483647), so this passes only if the hash is read
        // as an unsigned value.
        Assert.Equal(4000000000u, info.MemoryTotalHash);
        Assert.Equal((ushort)1, info.MemoryGoto);
        Assert.Equal((ushort)0x1A2B, info.AxesSettingsHash);
    }

    [Fact]
    public void SingleAndMultiValueReplies_ParsedByPositionAndSequence()
    {
        using var connection = new DeviceConnection(Motion2());

        Assert.Equal(3.82, connection.SendLineGetValue<double>("VER"));

        IResponseConverter? scales = connection.SendLineGetResponse("JOYSCALES");
        Assert.Equal(1.5, scales!.GetArgument<double>(0));
        Assert.Equal(0.25, scales.GetArgument<double>(1));

        IResponseConverter? current = connection.SendLineGetResponse("CURRENT X");
        // GetNextArgument walks the tokens in order from token 0, and GetArray still returns both
        // values after that cursor has passed them.
        Assert.Equal(300, current!.GetNextArgument<int>());
        Assert.Equal(150, current.GetNextArgument<int>());
        Assert.Equal(new[] { 300, 150 }, current.GetArray<int>());

        // The fake answers only "ABS\t100\t200\t300", so a true result shows that Add joins the
        // arguments with TAB and that the "A" reply counts as a successful set.
        var abs = new CommandBuilder("ABS");
        abs.Add(100);
        abs.Add(200);
        abs.Add(300);
        Assert.True(connection.SendLineSet(abs));
    }

    [Fact]
    public void ErrorReply_GivesErrorCode_FalseOnSet_AndThrowsOnValue()
    {
        using var connection = new DeviceConnection(Motion2());
        var command = new CommandBuilder("PNTGOTO");
        command.Add(99);

        IResponseConverter? response = connection.SendLineGetResponse(command);
        Assert.NotNull(response);
        Assert.True(response!.IsError);
        Assert.Equal(5, response.ErrorCode);
        Assert.False(response.IsAcknowledge);

        // E,5 is not an acknowledgement, so SendLineSet reports false for the same command.
        Assert.False(connection.SendLineSet(command));
        // SendLineGetValue does not look at IsError: it converts the "E,5" token and throws.
        Assert.Throws<FormatException>(() => connection.SendLineGetValue<int>(command));
    }

    [Fact]
    public void UnansweredCommand_ProbesWithW8KE_AndReturnsAfterRetries()
    {
        var fake = Motion2();
        using var connection = new DeviceConnection(fake);

        Assert.Null(connection.SendLineGetResponse("NOSUCH"));
        // The W8KE probe is answered, so each of the 5 tries is a timeout followed by a probe.
        Assert.Equal(5, connection.TimeoutCount);
        Assert.Equal(5, fake.Sent.Count(s => s == "NOSUCH"));
        Assert.Equal(5, fake.Sent.Count(s => s == "W8KE"));
        // The connection gives the fake a read timeout of 1000, which SerialPort counts in
        // milliseconds and which bounds each of the five waits.
        Assert.Equal(1000, fake.ReadTimeout);
    }
}

/// <summary>Intel HEX parsing, FlashCrc and the combined-lines rewrite.</summary>
public class LibraryHexFileTests
{
    // Extended linear address records 0x0800 and 0x0801; one contiguous run of 56 bytes from
    // 0x0800FFD0 that crosses the 64 KiB boundary. Checksums computed outside the library.
    public const string HexText =
        ":020000040800F2\n" +
        ":10FFD000DEADBEEF000102030405060708090A0BA7\n" +
        ":10FFE000101112131415161718191A1B1C1D1E1F99\n" +
        ":10FFF000F0F1F2F3F4F5F6F7F8F9FAFBFCFDFEFF89\n" +
        ":020000040801F1\n" +
        ":08000000CAFEBABE12345678A4\n" +
        ":00000001FF\n";

    /// <summary>
    /// The 56 bytes that HexText holds, in address order: 4 + 12 at 0x0800FFD0, 16 at 0x0800FFE0,
    /// 16 at 0x0800FFF0 and 8 at 0x08010000.
    /// </summary>
    public static byte[] ExpectedData()
    {
        var data = new List<byte> { 0xDE, 0xAD, 0xBE, 0xEF };
        for (int i = 0; i < 12; i++) data.Add((byte)i);
        for (int i = 0x10; i < 0x20; i++) data.Add((byte)i);
        for (int i = 0xF0; i < 0x100; i++) data.Add((byte)i);
        data.AddRange(new byte[] { 0xCA, 0xFE, 0xBA, 0xBE, 0x12, 0x34, 0x56, 0x78 });
        return data.ToArray();
    }

    public static HexFile Load(string text) => new(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(text)));

    [Fact]
    public void Parse_AppliesExtendedAddresses_AndCrcIsTheKnownValue()
    {
        HexFile hex = Load(HexText);

        // Each data record's address is the last type-04 value shifted up 16 bits plus the
        // record's own 16-bit offset, e.g. 0x0801 and 0x0000 give 0x08010000.
        Assert.Equal(new uint[] { 0x0800FFD0, 0x0800FFE0, 0x0800FFF0, 0x08010000 }, hex.Lines.Select(l => l.Address));
        // The whole image is one range because 0x0800FFD0 + 48 = 0x08010000, where the fourth
        // record starts; 48 + 8 = 56 bytes.
        Assert.Equal(Tuple.Create(0x0800FFD0u, 56), Assert.Single(hex.AddressRanges()!));

        byte[] data = hex.ExtractData();
        Assert.Equal(ExpectedData(), data);
        Assert.Equal(0x8B0522F1u, FlashCrc.Compute(data));

        // ExpectedCRC(256) must equal the CRC of the data padded with 0xFF to 256 bytes, that is
        // 56 data bytes followed by 200 bytes of 0xFF.
        byte[] flash = Enumerable.Repeat((byte)0xFF, 256).ToArray();
        Array.Copy(data, flash, data.Length);
        Assert.Equal(FlashCrc.Compute(flash), hex.ExpectedCRC(256));
    }

    [Fact]
    public void CombinedLinesFile_ReadsBackWithSameDataAndCrc()
    {
        HexFile hex = Load(HexText);
        // Rewrites the records into lines of at most 32 data bytes each, keeping the extended
        // address records.
        string[] combined = hex.GetCombinedLinesFile(32);

        // A Guid in the name keeps the temporary file unique, and the finally block deletes it
        // even when an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), $"linlab3-combined-{Guid.NewGuid():N}.hex");
        try
        {
            File.WriteAllLines(path, combined);
            HexFile reread = new(path);

            Assert.Equal(hex.ExtractData(), reread.ExtractData());
            // Padded to 0x1000 (4096) bytes, the CRC must not change, since the rewrite keeps
            // every data byte.
            Assert.Equal(hex.ExpectedCRC(0x1000), reread.ExpectedCRC(0x1000));
            Assert.All(reread.Lines, l => Assert.InRange(l.Size, 1, 32));
            // 48 bytes below the 64 KiB boundary become 32 + 16, then the 8 bytes above it.
            Assert.Equal(new[] { 32, 16, 8 }, reread.Lines.Select(l => l.Size));
            Assert.Equal(new uint[] { 0x0800FFD0, 0x0800FFF0, 0x08010000 }, reread.Lines.Select(l => l.Address));
        }
        finally
        {
            File.Delete(path);
        }

        // The combined file keeps the Intel HEX frame: the 0x0800 upper-address record first, the
        // 0x0801 record for the bytes above the boundary, and the end record last.
        Assert.Equal(":020000040800F2", combined[0]);
        Assert.Contains(":020000040801F1", combined);
        Assert.Equal(":00000001FF", combined[^1]);
        Assert.All(combined, l => Assert.Equal(l.ToUpperInvariant(), l));
        // HexLine parses each written line, so every line's byte count is checked against the
        // limit of 32.
        Assert.All(combined.Select(l => new HexLine(l)), l => Assert.True(l.Size <= 32));
    }
}

/// <summary>UpdateSTM32 against a scripted STM32 loader.</summary>
public class LibraryUpdateStm32Tests
{
    private const string EndRecord = ":00000001FF";

    /// <summary>
    /// The STM32 loader dialogue: PROG unanswered, VER → 0, BAUD → 0, ERASE → E once then 0 (E
    /// means send ERASE again), each record → 0 except the unanswered end record, and W8KE → E,1.
    /// failOn picks a record whose answer is replaced.
    /// </summary>
    private static ScriptedSerialFake Loader(Func<string, string?>? failOn = null)
    {
        // The closure captures erases, so the first ERASE gets E and every later one gets 0; each
        // test builds its own fake, so the count starts at zero.
        int erases = 0;
        return new ScriptedSerialFake(cmd =>
        {
            // The end record gets null and so is never answered, as in the simulated loader, which
            // runs the new firmware instead.
            if (cmd.StartsWith(':'))
                return cmd == EndRecord ? null : (failOn?.Invoke(cmd) ?? "0") + "\r";
            if (cmd == "ERASE")
                return ++erases == 1 ? "E\r" : "0\r";
            if (cmd == "VER" || cmd.StartsWith("BAUD ")) return "0\r";
            if (cmd == "W8KE") return "E,1\r";
            return null;
        });
    }

    [Fact]
    public void StartUpdate_TwoArgument_RunsToCompletion()
    {
        HexFile hex = LibraryHexFileTests.Load(LibraryHexFileTests.HexText);
        var fake = Loader();
        var update = new UpdateSTM32();
        var reported = new List<double>();
        update.ProgressChanged += (_, e) => reported.Add(e.Progress);
        bool failed = false;
        update.Failed += (_, _) => failed = true;

        // The two-argument overload sends no BAUD command, as the expected sequence below shows.
        Assert.True(update.StartUpdate(fake, hex));

        Assert.Null(update.Error);
        Assert.False(failed);
        Assert.Equal(1.0, update.Progress);
        Assert.Equal(1.0, reported.Last());
        // ERASE appears twice because the first one gets E; after that comes every record of the
        // image in file order.
        var expected = new List<string> { "PROG", "VER", "VER", "ERASE", "ERASE" };
        expected.AddRange(hex.GenerateRawLines());
        Assert.Equal(expected, fake.Sent);
        Assert.Equal(EndRecord, fake.Sent[^1]);
        // The 7 records of HexText plus PROG, two VER and two ERASE.
        Assert.Equal(7 + 5, fake.Sent.Count);
        Assert.Equal(38400, fake.BaudRate); // restored
    }

    [Fact]
    public void StartUpdate_ObvaviaProfile_ChangesBaudAsTheDialogueSays()
    {
        HexFile hex = LibraryHexFileTests.Load(LibraryHexFileTests.HexText);
        var fake = Loader();
        var update = new UpdateSTM32();

        // With ProgramSettings.Obvavia() the dialogue adds BAUD 115200 after the two VER requests.
        Assert.True(update.StartUpdate(fake, hex, ProgramSettings.Obvavia()));

        Assert.Null(update.Error);
        Assert.Equal(1.0, update.Progress);
        Assert.Equal(new[] { "PROG", "VER", "VER", "BAUD 115200", "ERASE", "ERASE" }, fake.Sent.Take(6));
        // Host → 9600 after PROG, 115200 after the BAUD reply, 38400 at the end, then restored.
        Assert.Equal(new[] { 9600, 115200, 38400, 38400 }, fake.BaudHistory);
    }

    [Fact]
    public void StartUpdate_VerifyErrorOnDataRecord_FailsWithFlashVerify()
    {
        HexFile hex = LibraryHexFileTests.Load(LibraryHexFileTests.HexText);
        // This is the second record of HexText; failOn answers E-VFY on every try, so the retry
        // fails as well.
        const string badRecord = ":10FFE000101112131415161718191A1B1C1D1E1F99";
        var fake = Loader(line => line == badRecord ? "E-VFY" : null);
        var update = new UpdateSTM32();
        UpdateError? failedWith = null;
        update.Failed += (_, e) => failedWith = e.Error;
        bool powerCycled = false;
        update.PowerCycled += (_, _) => powerCycled = true;

        // On failure StartUpdate returns false, sets Error and raises Failed with that same
        // UpdateError instance.
        Assert.False(update.StartUpdate(fake, hex));

        Assert.NotNull(update.Error);
        Assert.Equal(new UpdateError(ErrorCode.STFlashFailedVerify).Code, update.Error.Code);
        Assert.Equal("ST Flash Failed Verify", update.Error.Message);
        Assert.Same(update.Error, failedWith);
        // The record is tried twice; nothing after it is sent except the power-cycle probe.
        Assert.Equal(2, fake.Sent.Count(s => s == badRecord));
        Assert.DoesNotContain(EndRecord, fake.Sent);
        // The last line sent is W8KE, the power-cycle probe; the fake answers it with E,1, which
        // ends the wait.
        Assert.Equal("W8KE", fake.Sent[^1]);
        Assert.True(powerCycled);
        Assert.True(update.Progress < 1.0);
    }

    [Fact]
    public void StartUpdate_NoLoaderAnswer_FailsWithProgModeNotFound()
    {
        HexFile hex = LibraryHexFileTests.Load(LibraryHexFileTests.HexText);
        // VER is never answered; W8KE still answers so the power-cycle wait ends.
        var fake = new ScriptedSerialFake(cmd => cmd == "W8KE" ? "E,1\r" : null);
        var update = new UpdateSTM32();

        Assert.False(update.StartUpdate(fake, hex));

        Assert.Equal(new UpdateError(ErrorCode.STProgNotFound).Code, update.Error.Code);
        // VER is tried 5 times before the update gives up with STProgNotFound, and ERASE is never
        // sent.
        Assert.Equal(5, fake.Sent.Count(s => s == "VER"));
        Assert.DoesNotContain("ERASE", fake.Sent);
    }
}

/// <summary>Closing a serial device (as GlobalDevices does when the program ends or a device goes).</summary>
public class LibrarySerialDeviceDisposeTests
{
    /// <summary>
    /// NoInlining keeps the device variable inside this method's own frame, so once the method
    /// returns, only the WeakReference refers to the device.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static WeakReference OpenThenDispose(Func<IDisposable> open)
    {
        var device = open();
        // The wait lets the device begin polling, so Dispose has to stop a poll that is already
        // running.
        Thread.Sleep(200); // polling
        device.Dispose();
        return new WeakReference(device);
    }

    [Fact]
    public void Disposed_Motion2_and_Heater2_stop_polling_and_are_released()
    {
        // Each Start runs a simulated device on its own pty; the using statements dispose them
        // only after the assertion, so both ports stay open while the library devices close.
        using var m2 = LinLab.SerialDevices.SimDevice.Start("m2");
        using var h2 = LinLab.SerialDevices.SimDevice.Start("h2");
        var devices = new[]
        {
            OpenThenDispose(() => new Motion2Device(new DeviceConnection(new SerialBasicConnection(m2.PortName)))),
            OpenThenDispose(() => new Obvavia.Heater2.Heater2Device(new DeviceConnection(new SerialBasicConnection(h2.PortName)))),
        };
        // Up to 20 rounds of 100 ms plus a full collection, about 2 s in all, stopping early once
        // both devices are collected. Anything still referring to a device, such as a poll left
        // running, keeps IsAlive true and fails the assertion.
        for (int i = 0; i < 20 && devices.Any(d => d.IsAlive); i++)
        {
            Thread.Sleep(100);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        Assert.All(devices, d => Assert.False(d.IsAlive));
    }
}
