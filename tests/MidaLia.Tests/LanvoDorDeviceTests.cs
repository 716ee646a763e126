/*
 * Each test runs the component on its own form against a device that is present while the file
 * that MIDALIA_DEVICE names exists. The file's text sets the run mode, and Pump runs the form's
 * messages until a condition holds. Tests run one at a time because they share that environment
 * variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MidaLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidaLia.Tests
{
	/// <summary>
	/// Each test runs the component on its own Form against the stand-in device in stubs/, which is
	/// present while the file that MIDALIA_DEVICE names exists; its text is the run mode.
	/// </summary>
	public class LanvoDorDeviceTests : IDisposable
	{
		/// <summary>
		/// GetTempFileName creates the file empty, so each test starts with the device present
		/// unless it deletes the file.
		/// </summary>
		private readonly string deviceFile = Path.GetTempFileName();

		private readonly Form form = new Form();

		private readonly LanvoDorDevice device = new LanvoDorDevice();

		private readonly List<int> statuses = new List<int>();

		public LanvoDorDeviceTests()
		{
			// This is set before Init, so the first device search already sees the file.
			Environment.SetEnvironmentVariable("MIDALIA_DEVICE", this.deviceFile);
			this.device.OnDeviceStatusChanged += (sender, e) => this.statuses.Add(e.Status);
		}

		public void Dispose()
		{
			// Final must return true here even when the test has already called it.
			Assert.True(this.device.Final());
			this.form.Dispose();
			File.Delete(this.deviceFile);
		}

		private void Start()
		{
			// The component's worker is an asynchronous operation that runs until Final, which
			// xunit's own context would wait for before Dispose.
			SynchronizationContext.SetSynchronizationContext(null);
			this.device.Init(this.form.Handle);
			this.Pump(() => this.device.IsDeviceAttached);
		}

		private void Pump(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Pump returns quietly after 5 seconds, so a condition that never comes true fails at
			// the asserts that follow.
			while (!done() && watch.ElapsedMilliseconds < 5000)
			{
				Application.DoEvents();
			}
		}

		[Fact]
		public void AttachedDeviceIsReportedAndItsRemovalToo()
		{
			this.Start();
			Assert.Equal(new[] { 1 }, this.statuses);
			Assert.True(this.device.IsDeviceAttached);
			Assert.Equal(3, this.device.DEVICE_MODEL);
			Assert.Equal(2, this.device.DEVICE_REVISION);
			Assert.Equal("1.4", this.device.FirmwareVersion);
			Assert.Equal(1, this.device.RunningMode);
			Assert.Contains("vid_04d8&pid_003f", this.device.DEVICE_ID);
			File.Delete(this.deviceFile);
			Message message = Message.Create(this.form.Handle, 0x0219, IntPtr.Zero, IntPtr.Zero);
			// The WinForms internal SendMessage is found by reflection and sends WM_DEVICECHANGE
			// to the form at once, so the listener on that handle starts the device search.
			typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(Message).MakeByRefType() }, null).Invoke(null, new object[] { message });
			this.Pump(() => this.statuses.Count == 2);
			Assert.Equal(new[] { 1, 0 }, this.statuses);
			Assert.False(this.device.IsDeviceAttached);
			Assert.True(this.device.Final());
			File.WriteAllText(this.deviceFile, "");
			this.device.DeviceChange();
			Assert.Equal(0, this.device.DeviceLastError);
		}

		[Fact]
		public void DeviceInAnotherRunModeIsNotAttached()
		{
			File.WriteAllText(this.deviceFile, "0");
			this.Start();
			Assert.False(this.device.IsDeviceAttached);
			Assert.Equal(6, this.device.DeviceLastError);
			// The second read gives 0, so reading DeviceLastError is expected to clear it.
			Assert.Equal(0, this.device.DeviceLastError);
			File.WriteAllText(this.deviceFile, "-1");
			this.device.DeviceChange();
			this.device.DeviceChange();
			// The run mode "-1" gives error 6 as well, after two searches in a row.
			Assert.Equal(6, this.device.DeviceLastError);
		}

		[Fact]
		public void WriteCommandsReachTheDevice()
		{
			this.Start();
			Assert.True(this.device.Ping());
			Assert.True(this.device.DrcBye());
			Assert.Equal(0, this.device.WriteRequest(true));
			Assert.False(this.device.IsBusy);
		}

		[Fact]
		public void UpdateDrcReplyIsRaisedOnTheUiThread()
		{
			byte[] received = null;
			this.device.OnMessageReceived += (sender, e) => received = (byte[])e.Data.Clone();
			this.Start();
			Assert.True(this.device.UpdateDRC());
			Assert.False(this.device.IsBusy);
			this.Pump(() => received != null);
			Assert.Equal(0x34, received[0]);
			Assert.Equal(this.device.RD_PACKET, received);
		}

		[Fact]
		public void RequestsAreRefusedWithoutDevice()
		{
			File.Delete(this.deviceFile);
			this.Start();
			Assert.False(this.device.Ping());
			// Without a device, WriteRequest and ReadRequest return 1 instead of the 0 that means
			// success.
			Assert.Equal(1, this.device.WriteRequest(true));
			Assert.Equal(1, this.device.ReadRequest(true));
		}

		[Fact]
		public unsafe void HexImageIsLoadedAndProgrammed()
		{
			List<int> progress = new List<int>();
			this.device.OnNewNotification += (sender, e) => progress.Add(e.Source == 0x36 ? e.Value : -1);
			this.Start();
			// The checksum here is wrong: 04+02+00+00+11+22+33+44 sums to 0xB0, so the right
			// checksum is 0x50, not 0x5F.
			Assert.False(this.device.OpenDrcHEXFile(new[] { ":04020000112233445F" }));
			Assert.False(this.device.OpenDrcHEXFile(new[] { "040200001122334450" }));
			Assert.True(this.device.OpenDrcHEXFile(new[]
			{
				":040200001122334450",
				":0202FE00AABB99",
				":01023C00556C",
				":020000040001F9",
				":010210007776",
				":00000001FF",
			}));
			byte[] image = new byte[0x102];
			System.Runtime.InteropServices.Marshal.Copy((IntPtr)this.device.pDrcData, image, 0, image.Length);
			byte[] expected = new byte[0x102];
			for (int i = 0; i < expected.Length; i++)
			{
				expected[i] = 0xFF;
			}
			new byte[] { 0x11, 0x22, 0x33, 0x44 }.CopyTo(expected, 0);
			new byte[] { 0xAA, 0xBB }.CopyTo(expected, 0xFE);
			expected[0x3C] = 0x55;
			Assert.Equal(expected, image);

			Assert.Equal(0, this.device.DrcProgram(true));
			this.Pump(() => progress.Contains(100));
			Assert.Equal(100, progress[progress.Count - 1]);
			// Other notification sources are recorded as -1, so this range check also proves that
			// only 0x36 progress was raised.
			Assert.All(progress, value => Assert.InRange(value, 1, 100));
			Assert.Equal(progress.OrderBy(value => value), progress);
			byte[] received = null;
			this.device.OnMessageReceived += (sender, e) => received = (byte[])e.Data.Clone();
			Assert.True(this.device.UpdateDRC());
			this.Pump(() => received != null);
			Assert.Equal(0x34, received[0]);
			// The reply repeats the command byte and then the first 63 bytes of the programmed
			// image.
			Assert.Equal(expected.Take(63), received.Skip(1));
		}
	}
}
