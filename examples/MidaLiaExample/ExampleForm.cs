using System;
using System.IO;
using System.Windows.Forms;
using MidaLia;
namespace MidaLiaExample
{
	/// <summary>
	/// A host program's part: starts the component on its form, logs its events, pings the device
	/// and reads its DRC memory, and programs it from the Intel HEX file given as the argument.
	/// </summary>
	public class ExampleForm : Form
	{
		private TextBox log = new TextBox();

		private LanvoDorDevice device = new LanvoDorDevice();

		private string hexFile;

		public ExampleForm(string hexFile)
		{
			this.hexFile = hexFile;
			this.log.Multiline = true;
			this.log.Dock = DockStyle.Fill;
			this.Controls.Add(this.log);
			this.device.OnDeviceStatusChanged += this.DeviceStatusChanged;
			this.device.OnMessageReceived += this.MessageReceived;
			this.device.OnNewNotification += this.NewNotification;
			this.Load += (sender, e) => this.device.Init(this.Handle);
			this.FormClosed += (sender, e) => this.device.Final();
		}

		private void Log(string text)
		{
			Console.WriteLine(text);
			this.log.AppendText(text + Environment.NewLine);
		}

		private void DeviceStatusChanged(object sender, DeviceStatusEventArgs e)
		{
			this.Log("device status " + e.Status);
			if (e.Status == 1)
			{
				this.Log("model " + this.device.DEVICE_MODEL + ", revision " + this.device.DEVICE_REVISION + ", firmware " + this.device.FirmwareVersion + ", id " + this.device.DEVICE_ID);
				this.Log("ping " + this.device.Ping());
				this.Log("update DRC " + this.device.UpdateDRC());
			}
		}

		private void MessageReceived(object sender, MessageReceivedEventArgs e)
		{
			this.Log("message " + BitConverter.ToString(e.Data, 0, 16));
			// The first reply has come; a given image is programmed once.
			if (this.hexFile != null)
			{
				this.Log("load " + this.hexFile + " " + this.device.OpenDrcHEXFile(File.ReadAllLines(this.hexFile)));
				this.hexFile = null;
				this.Log("program DRC " + this.device.DrcProgram(false));
			}
		}

		private void NewNotification(object sender, NewNotificationEventArgs e)
		{
			this.Log("notification 0x" + e.Source.ToString("X2") + " " + e.Value + "%");
			if (e.Source == 0x36 && e.Value == 100)
			{
				this.Log("update DRC " + this.device.UpdateDRC());
			}
		}

		[STAThread]
		private static void Main(string[] args)
		{
			Application.Run(new ExampleForm((args.Length > 0) ? args[0] : null));
		}
	}
}
