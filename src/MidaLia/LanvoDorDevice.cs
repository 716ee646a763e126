using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace MidaLia
{
	public partial class LanvoDorDevice
	{
		/// <summary>
		/// Starts the component on its parent window: listens there for WM_DEVICECHANGE, starts the
		/// poller, looks once for a device that is already plugged in and starts the timer.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Init(IntPtr parent)
		{
			this.container_control = parent;
			this.message_listener = new DeviceMessageListener(parent, this.DeviceChange);
			this.SysManager.RunWorkerAsync();
			this.DeviceChange();
			this.UpdateTimer_Start();
			return true;
		}

		/// <summary>
		/// Returns non-zero when a present HID interface is the device, whose detail data is then
		/// left in DetailedInterfaceDataStructure; otherwise that stays null.
		/// </summary>
		private unsafe int CheckIfPresentAndGetUSBDevicePath()
		{
			Guid hidGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
			_SP_DEVICE_INTERFACE_DATA interfaceData = default(_SP_DEVICE_INTERFACE_DATA);
			interfaceData.cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DATA);
			NativeMethods.free(this.DetailedInterfaceDataStructure);
			this.DetailedInterfaceDataStructure = null;
			// DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
			void* deviceInfoSet = NativeMethods.SetupDiGetClassDevsW(&hidGuid, null, null, 18u);
			for (uint index = 0; NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, null, &hidGuid, index, &interfaceData) != 0; index++)
			{
				uint requiredSize = 0;
				NativeMethods.SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, &interfaceData, null, 0u, &requiredSize, null);
				_SP_DEVICE_INTERFACE_DETAIL_DATA_W* detail = (_SP_DEVICE_INTERFACE_DETAIL_DATA_W*)NativeMethods.malloc((UIntPtr)requiredSize);
				// Windows expects the size of the fixed part: 8 in a 64-bit process, 6 in a 32-bit one.
				detail->cbSize = (IntPtr.Size == 8) ? 8u : 6u;
				if (NativeMethods.SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, &interfaceData, detail, requiredSize, null, null) != 0 && new string(&detail->DevicePath).ToLowerInvariant().Contains("vid_04d8&pid_003f"))
				{
					this.DetailedInterfaceDataStructure = detail;
					break;
				}
				NativeMethods.free(detail);
			}
			NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
			return (this.DetailedInterfaceDataStructure != null) ? 1 : 0;
		}

		/// <summary>
		/// Asks the device for its run mode, model, revision, firmware and DRC memory region, and
		/// makes an erased (0xFF) image of that region. Returns false when the device does not answer.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		private unsafe bool GetTargetInfo()
		{
			byte[] packet = new byte[this.PACKET_SIZE];
			packet[0] = 55;
			if (this.SendReceive(packet, packet) != 1)
			{
				return false;
			}
			this.RunMode = packet[1];
			this.device_model = packet[2];
			this.device_revision = packet[3];
			this.fw_version = packet[4] + "." + packet[5];
			this.device_id = new string(&this.DetailedInterfaceDataStructure->DevicePath);
			NativeMethods.free(this.drcMemoryRegion);
			NativeMethods.free(this.pDrcData);
			this.drcMemoryRegion = (_MEMORY_REGION*)NativeMethods.malloc((UIntPtr)sizeof(_MEMORY_REGION));
			Marshal.Copy(packet, 6, (IntPtr)this.drcMemoryRegion, sizeof(_MEMORY_REGION));
			uint length = (this.drcMemoryRegion->size + 1) * this.drcBytesPerAddress;
			this.pDrcData = (byte*)NativeMethods.malloc((UIntPtr)length);
			for (uint i = 0; i < length; i++)
			{
				this.pDrcData[i] = byte.MaxValue;
			}
			return true;
		}

		/// <summary>
		/// Writes the packet to the device as a report (id 0) and, when reply is given, reads the
		/// answer into it. Returns 1 on success, 2 when the write fails and 3 when the read fails.
		/// </summary>
		private unsafe byte SendReceive(byte[] packet, byte[] reply)
		{
			byte* report = stackalloc byte[this.PACKET_SIZE + 1];
			uint transferred = 0;
			byte result = 1;
			// GENERIC_READ | GENERIC_WRITE, shared read/write, OPEN_EXISTING
			void* handle = NativeMethods.CreateFileW(&this.DetailedInterfaceDataStructure->DevicePath, 3221225472u, 3u, null, 3u, 0u, null);
			if (handle == (void*)(-1))
			{
				return 2;
			}
			report[0] = 0;
			Marshal.Copy(packet, 0, (IntPtr)(report + 1), this.PACKET_SIZE);
			if (NativeMethods.WriteFile(handle, report, (uint)this.PACKET_SIZE + 1, &transferred, null) == 0)
			{
				result = 2;
			}
			else if (reply != null)
			{
				if (NativeMethods.ReadFile(handle, report, (uint)this.PACKET_SIZE + 1, &transferred, null) == 0)
				{
					result = 3;
				}
				else
				{
					Marshal.Copy((IntPtr)(report + 1), reply, 0, this.PACKET_SIZE);
				}
			}
			NativeMethods.CloseHandle(handle);
			return result;
		}

		private void WriteRequestThreadStart()
		{
			this.WriteRequestThreadResults = this.SendReceive(this.wr_buffer, null);
		}

		private void ReadRequestThreadStart()
		{
			this.ReadRequestThreadResults = this.SendReceive(this.wr_buffer, this.rd_buffer);
		}

		/// <summary>
		/// Sends pDrcData to the device's region in 0x36 packets: device address in bytes 1..4, count
		/// in byte 5, data from byte 6. Progress goes to the timer as a notification.
		/// </summary>
		private unsafe void DrcProgramThreadStart()
		{
			byte[] packet = new byte[this.PACKET_SIZE];
			uint total = this.drcMemoryRegion->size * this.drcBytesPerAddress;
			uint count;
			for (uint sent = 0; sent < total; sent += count)
			{
				count = Math.Min(this.drcBytesPerPacket, total - sent);
				packet[0] = 54;
				Array.Copy(BitConverter.GetBytes(this.drcMemoryRegion->address + sent / this.drcBytesPerAddress), 0, packet, 1, 4);
				packet[5] = (byte)count;
				Marshal.Copy((IntPtr)(this.pDrcData + sent), packet, 6, (int)count);
				byte result = this.SendReceive(packet, null);
				if (result != 1)
				{
					this.DrcProgramThreadResults = result;
					return;
				}
				this.notification_source = 54;
				this.notification_value = (int)((sent + count) * 100 / total);
				this.RaiseNewNotification = true;
			}
			this.DrcProgramThreadResults = 1;
		}
	}

	/// <summary>
	/// Listens on the parent window and runs its worker on WM_DEVICECHANGE.
	/// </summary>
	public class DeviceMessageListener : NativeWindow
	{
		private DeviceMessageWorker worker;

		public DeviceMessageListener(IntPtr handle, DeviceMessageWorker worker)
		{
			this.worker = worker;
			this.AssignHandle(handle);
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == 537)
			{
				this.worker();
			}
			base.WndProc(ref m);
		}
	}

	public class DeviceStatusEventArgs : EventArgs
	{
		private int status;

		public DeviceStatusEventArgs(int status)
		{
			this.status = status;
		}

		public int Status => this.status;
	}

	public class MessageReceivedEventArgs : EventArgs
	{
		private byte[] data;

		public MessageReceivedEventArgs(byte[] data)
		{
			this.data = data;
		}

		public byte[] Data => this.data;
	}

	public class NewNotificationEventArgs : EventArgs
	{
		private int source;

		private int value;

		public NewNotificationEventArgs(int source, int value)
		{
			this.source = source;
			this.value = value;
		}

		public int Source => this.source;

		public int Value => this.value;
	}
}
