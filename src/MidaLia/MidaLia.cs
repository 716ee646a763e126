/*
 * A Windows Forms component that tracks a USB device and runs write, read and program operations
 * on worker threads. DeviceChange probes the device by opening it for write and then read, and
 * records the outcome in AttachedState and AttachedButBroken. The 100 ms UpdateTimer tick, running
 * on the UI thread, compares that state with is_device_attached and raises the status, message and
 * notification events. WriteRequest, ReadRequest and DrcProgram each start one thread and record
 * the current operation in applicationState. The SysManager loop polls ApplicationProcess every
 * 200 ms to consume the thread result codes, and a finished read sets read_request_available,
 * which the next tick turns into OnMessageReceived. OpenDrcHEXFile loads Intel HEX records into
 * pDrcData within drcMemoryRegion.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace MidaLia
{
	public delegate void DeviceMessageWorker();

	public delegate void DeviceStatusEventHandler(object sender, DeviceStatusEventArgs e);

	public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

	public delegate void NewNotificationEventHandler(object sender, NewNotificationEventArgs e);

	public partial class LanvoDorDevice : Component
    {
		private IntPtr container_control;

		private DeviceMessageListener message_listener;

		private DeviceStatusEventHandler deviceStatusChanged;

		private NewNotificationEventHandler newNotification;

		private MessageReceivedEventHandler messageReceived;

		/// <summary>
		/// Set elsewhere together with notification_source and notification_value; the tick clears
		/// it and raises OnNewNotification with those two values.
		/// </summary>
		private bool RaiseNewNotification;

		private int notification_source;

		private int notification_value;

		private string device_id;

		private bool is_device_attached;

		private string fw_version;

		private int device_model;

		private int device_revision;

		/// <summary>
		/// 1 once DeviceChange has opened the device both ways and seen RunMode 1, otherwise 0; the
		/// tick compares it with is_device_attached.
		/// </summary>
		private int AttachedState;

		/// <summary>
		/// 1 when the device path was found but opening it or reading target info failed, 0 when
		/// the device is absent or was set up.
		/// </summary>
		private int AttachedButBroken;

		/// <summary>
		/// Compared with 1 throughout: requests only start and the background loop only polls when
		/// it is 1; DeviceRemoved resets it to 0.
		/// </summary>
		private int RunMode;

		private System.Windows.Forms.Timer UpdateTimer;

		private byte[] wr_buffer;

		private byte[] rd_buffer;

		/// <summary>
		/// DeviceChange writes 6 on a failed probe; DeviceLastError returns it and resets it to 0.
		/// </summary>
		private int DevLastErr;

		/// <summary>
		/// The RunMode value last reported by the tick, kept so a change raises one status event.
		/// </summary>
		private int running_mode;

		/// <summary>
		/// Its address and size are in units of drcBytesPerAddress bytes and bound where
		/// OpenDrcHEXFile may write.
		/// </summary>
		public unsafe _MEMORY_REGION* drcMemoryRegion;

		public byte drcBytesPerAddress;

		public byte drcBytesPerPacket;

		/// <summary>
		/// Byte 0 of this buffer corresponds to byte address drcMemoryRegion-&gt;address *
		/// drcBytesPerAddress.
		/// </summary>
		public unsafe byte* pDrcData;

		private Thread ReadRequestThread;

		private Thread WriteRequestThread;

		private Thread DrcProgramThread;

		/// <summary>
		/// Each result is set to 0 when its operation starts and to 255 once ApplicationProcess has
		/// consumed a final code.
		/// </summary>
		private byte ReadRequestThreadResults;

		private byte WriteRequestThreadResults;

		private byte DrcProgramThreadResults;

		/// <summary>
		/// 0 for write, 1 for read, 2 for program; 255 after the result has been consumed, which
		/// matches no case in ApplicationProcess.
		/// </summary>
		private byte applicationState;

		/// <summary>
		/// Set by ApplicationProcess when a read ends with code 1; the tick clears it and raises
		/// OnMessageReceived with rd_buffer.
		/// </summary>
		private bool read_request_available;

		/// <summary>
		/// Holds the DevicePath passed to CreateFileW; DeviceRemoved frees it and sets it to null.
		/// </summary>
		private unsafe _SP_DEVICE_INTERFACE_DETAIL_DATA_W* DetailedInterfaceDataStructure;

		private BackgroundWorker SysManager;

		private IContainer components;

		public IntPtr ParentControl => container_control;

		public event DeviceStatusEventHandler OnDeviceStatusChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.deviceStatusChanged = (DeviceStatusEventHandler)Delegate.Combine(this.deviceStatusChanged, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.deviceStatusChanged = (DeviceStatusEventHandler)Delegate.Remove(this.deviceStatusChanged, value);
			}
		}

		/// <summary>
		/// The delegate is copied to a local first so a concurrent remove cannot leave it null
		/// between the check and the call.
		/// </summary>
		protected void raise_OnDeviceStatusChanged(object sender, DeviceStatusEventArgs e)
		{
			DeviceStatusEventHandler deviceStatusEventHandler = this.deviceStatusChanged;
			if (deviceStatusEventHandler != null)
			{
				deviceStatusEventHandler(sender, e);
			}
		}

		public event NewNotificationEventHandler OnNewNotification
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.newNotification = (NewNotificationEventHandler)Delegate.Combine(this.newNotification, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.newNotification = (NewNotificationEventHandler)Delegate.Remove(this.newNotification, value);
			}
		}

		protected void raise_OnNewNotification(object sender, NewNotificationEventArgs e)
		{
			NewNotificationEventHandler newNotificationEventHandler = this.newNotification;
			if (newNotificationEventHandler != null)
			{
				newNotificationEventHandler(sender, e);
			}
		}

		public event MessageReceivedEventHandler OnMessageReceived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.messageReceived = (MessageReceivedEventHandler)Delegate.Combine(this.messageReceived, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.messageReceived = (MessageReceivedEventHandler)Delegate.Remove(this.messageReceived, value);
			}
		}

		protected void raise_OnMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			MessageReceivedEventHandler messageReceivedEventHandler = this.messageReceived;
			if (messageReceivedEventHandler != null)
			{
				messageReceivedEventHandler(sender, e);
			}
		}

		/// <summary>
		/// Both wr_buffer and rd_buffer are allocated at this length.
		/// </summary>
		public int PACKET_SIZE => 64;

		public byte[] WR_PACKET
		{
			get
			{
				return this.wr_buffer;
			}
			set
			{
				this.wr_buffer = value;
			}
		}

		public byte[] RD_PACKET => this.rd_buffer;

		/// <summary>
		/// Reports whether the read thread or the write thread is alive.
		/// </summary>
		public bool IsBusy
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (this.ReadRequestThread != null)
				{
					if (this.ReadRequestThread.IsAlive)
					{
						return true;
					}
				}
				if (this.WriteRequestThread != null)
				{
					return this.WriteRequestThread.IsAlive;
				}
				return false;
			}
		}

		public string DEVICE_ID => this.device_id;

		public int DEVICE_MODEL => this.device_model;

		public int DEVICE_REVISION => this.device_revision;

		public bool IsDeviceAttached
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.is_device_attached;
			}
		}

		/// <summary>
		/// Reading clears the code, so a second read without a new failure returns 0.
		/// </summary>
		public int DeviceLastError
		{
			get
			{
				int error = this.DevLastErr;
				this.DevLastErr = 0;
				return error;
			}
		}

		public int RunningMode => this.running_mode;

		public string FirmwareVersion => this.fw_version;

		public LanvoDorDevice(IContainer container)
		{
			// Both constructors set the same defaults: 2 bytes per address and 52 bytes per
			// packet.
			this.drcBytesPerAddress = 2;
			this.drcBytesPerPacket = 52;
			bool initialized = false;
			try
			{
				container.Add(this);
				this.InitializeComponent();
				this.container_control = IntPtr.Zero;
				initialized = true;
			}
			finally
			{
				// If Add or InitializeComponent throws, the component is disposed and the
				// exception still propagates.
				if (!initialized)
				{
					base.Dispose(true);
				}
			}
		}

		public LanvoDorDevice()
		{
			this.drcBytesPerAddress = 2;
			this.drcBytesPerPacket = 52;
			bool initialized = false;
			try
			{
				this.InitializeComponent();
				initialized = true;
			}
			finally
			{
				if (!initialized)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Requests cancellation of the background loop, which notices it after its current 200 ms
		/// sleep, and releases the native region descriptor and data buffer.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Final()
		{
			this.SysManager.CancelAsync();
			NativeMethods.free(this.drcMemoryRegion);
			NativeMethods.free(this.pDrcData);
			this.drcMemoryRegion = null;
			this.pDrcData = null;
			return true;
		}

		private void UpdateTimer_Start()
		{
			this.UpdateTimer.Enabled = true;
		}

		private void UpdateTimer_Stop()
		{
			this.UpdateTimer.Enabled = false;
		}

		/// <summary>
		/// The open probe runs only when the device is not attached or is marked broken, so a
		/// device that is already set up is not reopened on each call.
		/// </summary>
		public unsafe void DeviceChange()
		{
			try
			{
				// -1 is the Win32 invalid handle value.
				void* writeHandle = (void*)(-1);
				void* readHandle = (void*)(-1);
				this.DevLastErr = 0;
				if (this.CheckIfPresentAndGetUSBDevicePath() != 0)
				{
					if (this.AttachedState == 0 || this.AttachedButBroken == 1)
					{
						// The device is opened for write and then for read with shared
						// read/write, opening only an existing device, to prove both directions
						// are accessible.
						writeHandle = NativeMethods.CreateFileW(&this.DetailedInterfaceDataStructure->DevicePath, 1073741824u, 3u, null, 3u, 0u, null);
						// Success is judged by GetLastError being 0, not by the returned handle.
						if (NativeMethods.GetLastError() == 0)
						{
							readHandle = NativeMethods.CreateFileW(&this.DetailedInterfaceDataStructure->DevicePath, 2147483648u, 3u, null, 3u, 0u, null);
							if (NativeMethods.GetLastError() != 0)
							{
								// Write opened but read did not: the write handle is closed, the
								// device is marked broken and its path freed.
								NativeMethods.CloseHandle(writeHandle);
								this.AttachedState = 0;
								this.AttachedButBroken = 1;
								this.DeviceRemoved();
								this.DevLastErr = 6;
							}
							else
							{
								NativeMethods.CloseHandle(writeHandle);
								NativeMethods.CloseHandle(readHandle);
								// Both handles are closed before querying the target; the device
								// counts as attached only if the query succeeds and RunMode is 1.
								if (this.GetTargetInfo())
								{
									if (this.RunMode == 1)
									{
										this.DeviceAttached();
										this.AttachedState = 1;
										this.AttachedButBroken = 0;
									}
									else
									{
										this.AttachedState = 0;
										this.AttachedButBroken = 1;
										this.DevLastErr = 6;
									}
								}
								else
								{
									this.AttachedState = 0;
									this.AttachedButBroken = 1;
									this.DevLastErr = 6;
								}
							}
						}
						else
						{
							this.AttachedState = 0;
							this.AttachedButBroken = 1;
							this.DeviceRemoved();
							this.DevLastErr = 6;
						}
					}
				}
				else
				{
					// No device path found: it is marked neither attached nor broken, and any
					// stored path is freed.
					this.AttachedState = 0;
					this.AttachedButBroken = 0;
					this.DeviceRemoved();
				}
			}
			catch (Exception ex)
			{
				// Exceptions are shown in a message box instead of propagating to the caller.
				MessageBox.Show(ex.Message);
			}
		}

		private void FireDeviceStatusChanged(int status)
		{
			this.raise_OnDeviceStatusChanged(this, new DeviceStatusEventArgs(status));
		}

		private void FireMessageReceived()
		{
			this.raise_OnMessageReceived(this, new MessageReceivedEventArgs(this.rd_buffer));
		}

		private void FireNewNotification(int source, int value)
		{
			this.raise_OnNewNotification(this, new NewNotificationEventArgs(source, value));
		}

		/// <summary>
		/// The timer is stopped while the tick runs and restarted at the end; an exception skips
		/// the restart and leaves it stopped.
		/// </summary>
		private void UpdateTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				this.UpdateTimer_Stop();
				if (this.AttachedState == 1)
				{
					// On the first tick after attach, stale read results are discarded, and status
					// 1 is raised if the device is running.
					if (!this.is_device_attached)
					{
						this.is_device_attached = true;
						this.read_request_available = false;
						if (this.RunMode == 1)
						{
							this.running_mode = 1;
							this.FireDeviceStatusChanged(1);
						}
					}
					else
					{
						// A change in RunMode raises -1, or 1 when the new mode is 1; for example,
						// a drop from 1 to 0 raises -1.
						int runMode = this.RunMode;
						if (runMode != this.running_mode)
						{
							this.running_mode = runMode;
							int status = -1;
							if (runMode == 1)
							{
								status = -status;
							}
							this.FireDeviceStatusChanged(status);
						}
					}
					if (this.read_request_available)
					{
						this.read_request_available = false;
						this.FireMessageReceived();
					}
					if (this.RaiseNewNotification)
					{
						this.RaiseNewNotification = false;
						this.FireNewNotification(this.notification_source, this.notification_value);
					}
				}
				// Detach is reported once, as status 0, because is_device_attached is cleared at
				// the same time.
				if (this.AttachedState == 0 && this.is_device_attached)
				{
					this.is_device_attached = false;
					this.FireDeviceStatusChanged(0);
				}
				this.UpdateTimer_Start();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Reads the result code of the operation named by applicationState. A final code sets
		/// state and result to 255 and drops the thread reference. Codes 0 for any operation, and 5
		/// or 6 for program, are left untouched so the next poll checks again. Write treats 1 to 3
		/// as final, read treats 1 to 4, and program treats every other code as final; only a read
		/// ending with 1 sets read_request_available.
		/// </summary>
		private void ApplicationProcess()
		{
			try
			{
				switch (this.applicationState)
				{
				case 2:
					switch (this.DrcProgramThreadResults)
					{
					case 0:
						return;
					case 1:
						this.applicationState = 255;
						this.DrcProgramThreadResults = 255;
						this.DrcProgramThread = null;
						return;
					case 2:
					case 3:
						this.applicationState = 255;
						this.DrcProgramThreadResults = 255;
						this.DrcProgramThread = null;
						return;
					case 5:
					case 6:
						return;
					case 4:
					default:
						this.applicationState = 255;
						this.DrcProgramThreadResults = 255;
						this.DrcProgramThread = null;
						return;
					}
				case 1:
					switch (this.ReadRequestThreadResults)
					{
					case 1:
						this.applicationState = 255;
						this.ReadRequestThreadResults = 255;
						this.ReadRequestThread = null;
						this.read_request_available = true;
						return;
					case 2:
					case 3:
						this.applicationState = 255;
						this.ReadRequestThreadResults = 255;
						this.ReadRequestThread = null;
						return;
					case 4:
						this.applicationState = 255;
						this.ReadRequestThreadResults = 255;
						this.ReadRequestThread = null;
						return;
					default:
						return;
					}
				case 0:
					switch (this.WriteRequestThreadResults)
					{
					case 1:
						this.applicationState = 255;
						this.WriteRequestThreadResults = 255;
						this.WriteRequestThread = null;
						return;
					case 2:
						this.applicationState = 255;
						this.WriteRequestThreadResults = 255;
						this.WriteRequestThread = null;
						return;
					case 3:
						this.applicationState = 255;
						this.WriteRequestThreadResults = 255;
						this.WriteRequestThread = null;
						return;
					default:
						return;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Cancellation is checked once before the loop and after each 200 ms sleep;
		/// ApplicationProcess runs only while RunMode is 1.
		/// </summary>
		private void SysManager_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker backgroundWorker = (BackgroundWorker)sender;
			if (!backgroundWorker.CancellationPending)
			{
				while (true)
				{
					if (this.RunMode == 1)
					{
						this.ApplicationProcess();
					}
					NativeMethods.Sleep(200u);
					if (backgroundWorker.CancellationPending)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Setting RunMode to 0 stops polling and makes the request methods return 1.
		/// </summary>
		private unsafe void DeviceRemoved()
		{
			this.RunMode = 0;
			NativeMethods.free(this.DetailedInterfaceDataStructure);
			this.DetailedInterfaceDataStructure = null;
		}

		private void DeviceAttached()
		{
		}

		/// <summary>
		/// Returns 1 when not running, -2 while the previous write thread is alive, -1 when a
		/// blocking wait exceeds 10 s, and otherwise 0.
		/// </summary>
		public int WriteRequest([MarshalAs(UnmanagedType.U1)] bool blocking)
		{
			if (this.RunMode == 1)
			{
				this.applicationState = 0;
				this.WriteRequestThreadResults = 0;
				if (this.WriteRequestThread != null && this.WriteRequestThread.IsAlive)
				{
					return -2;
				}
				this.WriteRequestThread = new Thread(this.WriteRequestThreadStart);
				this.WriteRequestThread.Start();
				if (blocking && !this.WriteRequestThread.Join(10000))
				{
					// After a timeout the thread is aborted and the result is set to 3, which
					// ApplicationProcess treats as final.
					this.WriteRequestThread.Abort();
					this.WriteRequestThreadResults = 3;
					return -1;
				}
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Same contract as WriteRequest, but a blocking wait lasts up to 60 s and a timeout stores
		/// result 4.
		/// </summary>
		public int ReadRequest([MarshalAs(UnmanagedType.U1)] bool blocking)
		{
			if (this.RunMode == 1)
			{
				this.applicationState = 1;
				this.ReadRequestThreadResults = 0;
				if (this.ReadRequestThread != null && this.ReadRequestThread.IsAlive)
				{
					return -2;
				}
				this.ReadRequestThread = new Thread(this.ReadRequestThreadStart);
				this.ReadRequestThread.Start();
				if (blocking && !this.ReadRequestThread.Join(60000))
				{
					this.ReadRequestThread.Abort();
					this.ReadRequestThreadResults = 4;
					return -1;
				}
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// A blocking wait lasts up to 600000 ms (10 minutes) and a timeout stores result 7; a
		/// blocking call then returns 0 only when the result is 1, and a non-blocking call returns
		/// 0 right after the start.
		/// </summary>
		public int DrcProgram([MarshalAs(UnmanagedType.U1)] bool blocking)
		{
			if (this.RunMode == 1)
			{
				this.applicationState = 2;
				this.DrcProgramThreadResults = 0;
				if (this.DrcProgramThread != null && this.DrcProgramThread.IsAlive)
				{
					return -2;
				}
				this.DrcProgramThread = new Thread(this.DrcProgramThreadStart);
				this.DrcProgramThread.Start();
				if (!blocking)
				{
					return 0;
				}
				if (!this.DrcProgramThread.Join(600000))
				{
					this.DrcProgramThread.Abort();
					this.DrcProgramThreadResults = 7;
				}
				return (this.DrcProgramThreadResults != 1) ? -1 : 0;
			}
			return 1;
		}

		/// <summary>
		/// Builds the packet 153, 0, then 0xFF in bytes 2 to 63, and sends it with a blocking
		/// write; it returns true whenever the device is attached, whatever the write returns.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Ping()
		{
			if (this.is_device_attached)
			{
				this.wr_buffer[0] = 153;
				this.wr_buffer[1] = 0;
				for (int i = 2; i < this.PACKET_SIZE; i++)
				{
					this.wr_buffer[i] = byte.MaxValue;
				}
				this.WriteRequest(true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Fills wr_buffer with 52, 0xFF, then 0xFF in the rest, and returns true only when a
		/// blocking read returns 0.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool UpdateDRC()
		{
			if (this.is_device_attached)
			{
				this.wr_buffer[0] = 52;
				this.wr_buffer[1] = byte.MaxValue;
				for (int i = 2; i < this.PACKET_SIZE; i++)
				{
					this.wr_buffer[i] = byte.MaxValue;
				}
				if (this.ReadRequest(true) == 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The packet is 53 followed by 0xFF in bytes 1 to 63, sent with a blocking write.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool DrcBye()
		{
			if (this.is_device_attached)
			{
				this.wr_buffer[0] = 53;
				for (int i = 1; i < this.PACKET_SIZE; i++)
				{
					this.wr_buffer[i] = byte.MaxValue;
				}
				this.WriteRequest(true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Parses Intel HEX lines. Blank lines are skipped, a line without ':' or with a bad
		/// checksum returns false, and a type 1 record stops reading. Bytes written before a
		/// failure remain in pDrcData.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool OpenDrcHEXFile(string[] code)
		{
			uint extendedAddress = 0u;
			bool failed = false;
			try
			{
				bool endOfFile = false;
				for (int lineIndex = 0; lineIndex < code.Length && !endOfFile; lineIndex++)
				{
					string line = code[lineIndex].Trim();
					if (line.Length <= 0)
					{
						continue;
					}
					if (!line.StartsWith(":"))
					{
						failed = true;
						break;
					}
					line = line.Substring(1, line.Length - 1);
					uint count = Convert.ToUInt32(line.Substring(0, 2), 16);
					uint loadOffset = Convert.ToUInt32(line.Substring(2, 4), 16);
					uint recordType = Convert.ToUInt32(line.Substring(6, 2), 16);
					// count << 1 is the number of hex digits of data, two per byte.
					string data = line.Substring(8, (int)(count << 1));
					uint summedBytes = count + 4;
					// The checksum follows the count byte, the two offset bytes, the type byte and
					// the data, all of which are summed. For example, in ":0400100001020304E2" 8
					// bytes are summed and the checksum starts at character 16.
					uint checksum = Convert.ToUInt32(line.Substring((int)(summedBytes << 1), 2), 16);
					uint sum = 0u;
					for (byte b = 0; b < summedBytes; b++)
					{
						sum = Convert.ToUInt32(line.Substring(b * 2, 2), 16) + sum;
					}
					// Two's complement of the sum; in the example the sum 0x1E gives 0xE2 in the
					// low byte, matching the checksum.
					sum = ~sum + 1u;
					if ((sum & 0xFF) != checksum)
					{
						failed = true;
						break;
					}
					switch (recordType)
					{
					case 0u:
					{
						// A type 4 record supplies the upper 16 bits of the byte address.
						uint address = extendedAddress * 65536 + loadOffset;
						int bytesPerAddress = this.drcBytesPerAddress;
						uint regionAddress = this.drcMemoryRegion->address;
						uint regionSize = this.drcMemoryRegion->size;
						// Records outside byte addresses [address*bpa, (address+size)*bpa) are
						// skipped without error; with region address 0, size 0x100 and bpa 2,
						// bytes 0 to 0x1FF are accepted.
						if (address < (uint)bytesPerAddress * regionAddress || address >= (regionSize + regionAddress) * (uint)bytesPerAddress)
						{
							break;
						}
						for (byte b = 0; b < count; b++)
						{
							uint value = Convert.ToUInt32(data.Substring(b * 2, 2), 16);
							// The offset is b + address - regionAddress*bpa, so in that example
							// the record at 0x0010 writes pDrcData[0x10] to [0x13].
							byte* dest = this.pDrcData + (b - (int)regionAddress * bytesPerAddress + (int)address);
							// Bytes of a record that reach (size + 1) * bpa are dropped and the
							// rest of that record is not written.
							byte* end = this.pDrcData + ((int)regionSize + 1) * bytesPerAddress;
							if (dest >= end)
							{
								break;
							}
							*dest = (byte)value;
						}
						break;
					}
					case 1u:
						endOfFile = true;
						break;
					case 4u:
						// The four data digits of a type 4 record become the upper address word;
						// record types other than 0, 1 and 4 are ignored.
						extendedAddress = Convert.ToUInt32(data, 16);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				// Any parse error, such as a line shorter than its count implies or an invalid hex
				// digit, returns false and prints the message to the console.
				failed = true;
				Console.WriteLine(ex.Message);
			}
			return !failed;
		}

		private void DisposeComponents()
		{
			if (this.components != null)
			{
				this.components.Dispose();
			}
		}

		/// <summary>
		/// The timer is created inside components so DisposeComponents disposes it; it ticks every
		/// 100 ms, and both packet buffers get PACKET_SIZE bytes.
		/// </summary>
		private void InitializeComponent()
		{
			this.SysManager = new BackgroundWorker();
			this.SysManager.WorkerReportsProgress = true;
			this.SysManager.WorkerSupportsCancellation = true;
			this.SysManager.DoWork += this.SysManager_DoWork;
			this.components = new Container();
			this.UpdateTimer = new System.Windows.Forms.Timer(this.components);
			this.UpdateTimer.Interval = 100;
			this.UpdateTimer.Tick += this.UpdateTimer_Tick;
			this.wr_buffer = new byte[this.PACKET_SIZE];
			this.rd_buffer = new byte[this.PACKET_SIZE];
		}

		/// <summary>
		/// Components are disposed only on explicit disposal, and base.Dispose(true) runs even if
		/// that disposal throws.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.DisposeComponents();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
