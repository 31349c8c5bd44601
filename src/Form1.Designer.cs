using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace IOTModuleProgrammer_dotNETFramework
{
    public class Form1 : Form
    {
        ParallelProcessClass parallelProcessClass;
        ControlsClass controlsClass;
        ProgramPathsClass programPaths;

        private System.ComponentModel.IContainer components;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            Form form = sender as Form;
            form.Width = 930;
            form.Height = 570;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MaximizeBox = false;

            if (Environment.Is64BitOperatingSystem)
            {
                form.Text = "ESP32 IOT Module Programmer 2.3 - 64 bit";
            }
            else
            {
                form.Text = "ESP32 IOT Module Programmer 2.3 - 32 bit";
            }

            programPaths = new ProgramPathsClass();

            controlsClass = new ControlsClass();
            parallelProcessClass = new ParallelProcessClass(programPaths, controlsClass);

            form.Controls.Add(controlsClass.tableLayout_OpSelect);
            form.Controls.Add(controlsClass.tableLayout_Settings);
            form.Controls.Add(controlsClass.tableLayout_LoadApp);
            form.Controls.Add(controlsClass.tableLayout_LoadCert);

            form.Controls.Add(controlsClass.textBox_Log);
            
            form.Controls.Add(controlsClass.tableLayout_BottomTools);

            Bitmap bmp = new Bitmap(System.IO.Path.Combine(System.IO.Path.Combine(programPaths.exe_path, "res"), "icon.png"));
            
            form.Icon = Icon.FromHandle(bmp.GetHicon());
            bmp.Dispose();
        }

        public static Icon IconFromImage(System.Drawing.Image img)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // Header
            bw.Write((short)0);   // 0 : reserved
            bw.Write((short)1);   // 2 : 1=ico, 2=cur
            bw.Write((short)1);   // 4 : number of images
            // Image directory
            var w = img.Width;
            if (w >= 256) w = 0;
            bw.Write((byte)w);    // 0 : width of image
            var h = img.Height;
            if (h >= 256) h = 0;
            bw.Write((byte)h);    // 1 : height of image
            bw.Write((byte)0);    // 2 : number of colors in palette
            bw.Write((byte)0);    // 3 : reserved
            bw.Write((short)0);   // 4 : number of color planes
            bw.Write((short)0);   // 6 : bits per pixel
            var sizeHere = ms.Position;
            bw.Write((int)0);     // 8 : image size
            var start = (int)ms.Position + 4;
            bw.Write(start);      // 12: offset of image data
            // Image data
            img.Save(ms, ImageFormat.Png);
            var imageSize = (int)ms.Position - start;
            ms.Seek(sizeHere, SeekOrigin.Begin);
            bw.Write(imageSize);
            ms.Seek(0, SeekOrigin.Begin);

            // And load it
            return new Icon(ms);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(915, 450);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "IOT Module programmer";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
