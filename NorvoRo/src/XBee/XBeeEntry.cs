/*
 * Windows Forms control that shows one device's 16-bit address, hardware value, signal strength
 * and version. Every update call is forwarded to the XBeeDeviceInfo in mydata, and RefreshUI then
 * copies its fields into the text box and labels, so the display changes only through these
 * methods.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NorvoRo.Helpers;
using NorvoRo.Data;

namespace NorvoRo.XBee
{
	public class XBeeEntry : UserControl
	{
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.TextBox tbAddy16;
		private System.Windows.Forms.Label lbHardware;
		private System.Windows.Forms.Label lbSignal;
		private System.Windows.Forms.Label lbRxDeviceType;

		/// <summary>
		/// Setting the address first applies a blank XBeeBasicInfo to the device data, then stores
		/// the address and redraws.
		/// </summary>
		public ushort MY
		{
			get
			{
				return this.mydata.MY;
			}
			set
			{
				this.ClearValues();
				this.mydata.MY = value;
				this.RefreshUI();
			}
		}

		/// <summary>
		/// Returns the live object, not a copy; changes made through it appear only after the next
		/// redraw.
		/// </summary>
		public XBeeDeviceInfo MyDevice
		{
			get
			{
				return this.mydata;
			}
		}

		private DateTime dtLastAnything = new DateTime(1970, 1, 1);
		private XBeeDeviceInfo mydata = new XBeeDeviceInfo(0);
		private System.ComponentModel.IContainer components = null;

		public XBeeEntry()
		{
			InitializeComponent();
		}

		private void XBeeEntry_Load(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Only forwards the call; the display is not redrawn.
		/// </summary>
		public void SendATMessages(XBeeAPIDevice xbai)
		{
			this.mydata.SendATMessages(xbai);
		}

		public void SendRxMessages(XBeeAPIDevice xbai)
		{
			this.mydata.SendRxMessages(xbai);
		}

		public void UpdateFromXBeeBasicInfo(XBeeBasicInfo xbi)
		{
			this.mydata.UpdateFromXBeeBasicInfo(xbi);
			this.RefreshUI();
		}

		public void ParseATMessage(XBeeATResponseEventArgs e)
		{
			this.mydata.ParseATMessage(e);
			this.RefreshUI();
		}

		public void ParseATRemoteMessage(XBeeRemoteATResponseEventArgs e)
		{
			this.mydata.ParseATRemoteMessage(e);
			this.RefreshUI();
		}

		public void ParseRx16Messages(XBeeRx16EventArgs e)
		{
			this.mydata.ParseRx16Messages(e);
			this.RefreshUI();
		}

		private void RefreshUI()
		{
			this.tbAddy16.Text = this.mydata.MY.ToString();

			this.lbHardware.Text = this.mydata.HV.ToString();
			this.lbSignal.Text = "Signal: " + this.mydata.RSSI;
			this.lbRxDeviceType.Text = this.mydata.Version;
		}

		private void ClearValues()
		{
			this.mydata.UpdateFromXBeeBasicInfo(new XBeeBasicInfo());
		}

		public override string ToString()
		{
			return mydata.ToString();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out a bordered panel holding the read-only address box and three labels, all docked
		/// to the top.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.tbAddy16 = new System.Windows.Forms.TextBox();
			this.lbHardware = new System.Windows.Forms.Label();
			this.lbSignal = new System.Windows.Forms.Label();
			this.lbRxDeviceType = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.lbRxDeviceType);
			this.panel1.Controls.Add(this.lbSignal);
			this.panel1.Controls.Add(this.lbHardware);
			this.panel1.Controls.Add(this.tbAddy16);
			this.panel1.Location = new System.Drawing.Point(3, 3);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(110, 80);
			this.panel1.TabIndex = 18;
			// 
			// tbAddy16
			// 
			this.tbAddy16.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tbAddy16.Dock = System.Windows.Forms.DockStyle.Top;
			this.tbAddy16.Location = new System.Drawing.Point(0, 0);
			this.tbAddy16.Name = "tbAddy16";
			this.tbAddy16.ReadOnly = true;
			this.tbAddy16.Size = new System.Drawing.Size(108, 13);
			this.tbAddy16.TabIndex = 1;
			this.tbAddy16.Text = "0";
			this.tbAddy16.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// lbHardware
			// 
			this.lbHardware.Dock = System.Windows.Forms.DockStyle.Top;
			this.lbHardware.Location = new System.Drawing.Point(0, 13);
			this.lbHardware.Name = "lbHardware";
			this.lbHardware.Size = new System.Drawing.Size(108, 13);
			this.lbHardware.TabIndex = 2;
			this.lbHardware.Text = "Pro/Regular";
			this.lbHardware.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// lbSignal
			// 
			this.lbSignal.Dock = System.Windows.Forms.DockStyle.Top;
			this.lbSignal.Location = new System.Drawing.Point(0, 26);
			this.lbSignal.Name = "lbSignal";
			this.lbSignal.Size = new System.Drawing.Size(108, 13);
			this.lbSignal.TabIndex = 3;
			this.lbSignal.Text = "Signal: ";
			// 
			// lbRxDeviceType
			// 
			this.lbRxDeviceType.Dock = System.Windows.Forms.DockStyle.Top;
			this.lbRxDeviceType.Location = new System.Drawing.Point(0, 39);
			this.lbRxDeviceType.Name = "lbRxDeviceType";
			this.lbRxDeviceType.Size = new System.Drawing.Size(108, 26);
			this.lbRxDeviceType.TabIndex = 4;
			this.lbRxDeviceType.Text = "{None}";
			this.lbRxDeviceType.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// XBeeEntry
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panel1);
			this.Name = "XBeeEntry";
			this.Size = new System.Drawing.Size(116, 88);
			this.Load += new System.EventHandler(this.XBeeEntry_Load);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
