// Stand-in for the vision program's forms and controls: its tool tree and output pane
// (ZenviNo.VisionForm.UI_DorpMenu), its image window (QT.HWindowsControl.DrawControl,
// QT.VisionWindow) and the custom controls of the module's settings form.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using HalconDotNet;
using Kintai.VisionCore;
using QT.HWindowsControl.DrawControl;

namespace ZenviNo.VisionForm.UI_DorpMenu
{
    /// <summary>The tool tree: each node's Text names a job.</summary>
    public class UI_Tool
    {
        public static UI_Tool M_instance = new UI_Tool();
        public TreeView jobView = new TreeView();
    }

    /// <summary>The output pane.</summary>
    public class UI_Out
    {
        public static UI_Out M_instance = new UI_Out();
        public void Output(string message, Color color) => Console.WriteLine(message);
    }
}

namespace QT.HWindowsControl.DrawControl
{
    /// <summary>An image window: the image in grey, regions filled in their colours.</summary>
    public class HWindow_Final : UserControl
    {
        private Bitmap bitmap;

        public HWindow_Final()
        {
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        public void HobjectToHimage(HImage image)
        {
            bitmap = new Bitmap(image.W, image.H);
            double min = image.G.Min(), max = image.G.Max();
            for (int i = 0; i < image.G.Length; i++)
            {
                int g = max > min ? (int)((image.G[i] - min) * 255 / (max - min)) : 128;
                bitmap.SetPixel(i % image.W, i / image.W, Color.FromArgb(g, g, g));
            }
            Invalidate();
        }

        public void DispObj(HRegion region, string color)
        {
            var c = ColorTranslator.FromHtml(color);
            foreach (long k in region.P)
                if (bitmap != null && HRegion.Row(k) >= 0 && HRegion.Row(k) < bitmap.Height && HRegion.Col(k) >= 0 && HRegion.Col(k) < bitmap.Width)
                    bitmap.SetPixel(HRegion.Col(k), HRegion.Row(k), c);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (bitmap == null)
                return;
            float scale = Math.Min((float)Width / bitmap.Width, (float)Height / bitmap.Height);
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.DrawImage(bitmap, 0, 0, bitmap.Width * scale, bitmap.Height * scale);
        }
    }

    /// <summary>A link box: the link string of an output of the given type.</summary>
    public class LinkControl : TextBox
    {
        public DataType DataType { get; set; }
    }

    /// <summary>A number box with a double value.</summary>
    public class NumberBox : NumericUpDown
    {
        public new double Value
        {
            get => (double)base.Value;
            set => base.Value = (decimal)value;
        }
    }

    /// <summary>A result box.</summary>
    public class ResultBox : Label
    {
        public string TextStr
        {
            get => Text;
            set => Text = value;
        }
    }
}

namespace QT.VisionWindow
{
    /// <summary>The main window's image control.</summary>
    public class ImageWindowControl : UserControl
    {
        public HWindow_Final hwc_imageWindow = new HWindow_Final { Dock = DockStyle.Fill };

        public ImageWindowControl()
        {
            Controls.Add(hwc_imageWindow);
        }
    }
}
