/*
 * Shared settings form for one Heightmeasure module. The constructor lays out labelled rows and
 * hooks each control so that a change is written straight into the module being shown. ShowModule
 * binds the form to a module, loads it and fills the link boxes. Until then Edit drops every
 * change, so controls can be set without touching any module.
 */
using Kintai.VisionCore;
using QT.HWindowsControl.DrawControl;
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviNo;
namespace QT.HQT.QT_Height
{
    /// <summary>
    /// 高度测量设置窗体: shows one module's links and settings, writes each edit into that module,
    /// and shows its image, regions and results.
    /// </summary>
    public class UI_Heightmeasure : Form
    {
        private static UI_Heightmeasure instance;
        /// <summary>
        /// A form shown with Show is disposed when it is closed, so the next access builds a fresh
        /// form, which holds no module until ShowModule is called again.
        /// </summary>
        public static UI_Heightmeasure Instance =>
            instance == null || instance.IsDisposed ? instance = new UI_Heightmeasure() : instance;

        /// <summary>
        /// The module every edit goes to; it is null until ShowModule and is replaced on each later
        /// call.
        /// </summary>
        private Heightmeasure module;
        public LinkControl linkControls1 = new LinkControl { DataType = DataType.Image, Width = 220 };
        public LinkControl linkControls2 = new LinkControl { DataType = DataType.RegionList, Width = 220 };
        public LinkControl linkControls3 = new LinkControl { DataType = DataType.RegionList, Width = 220 };
        public HWindow_Final hWindow_Final1 = new HWindow_Final { Dock = DockStyle.Fill };
        public ComboBox cComboBox1 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox cComboBox2 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        public FlowLayoutPanel panel16 = new FlowLayoutPanel { Size = new Size(210, 60) };
        public CheckBox cCheckPanel = new CheckBox { Text = "拟合基准平面", AutoSize = true };
        public CheckBox cCheckBoxM = new CheckBox { Text = "m 为百分比", Width = 120 };
        public CheckBox cCheckBoxN = new CheckBox { Text = "n 为百分比", Width = 120 };
        public NumberBox NumericUpM = new NumberBox { Maximum = 100000, Width = 70 };
        public NumberBox NumericUpN = new NumberBox { Maximum = 100000, Width = 70 };
        public ResultBox ROI1Height = new ResultBox { AutoSize = true };
        public ResultBox ROI2Height = new ResultBox { AutoSize = true };
        public ResultBox ROIsubHeight = new ResultBox { AutoSize = true };

        public UI_Heightmeasure()
        {
            Text = "高度测量";
            ClientSize = new Size(900, 500);
            var left = new Panel { Dock = DockStyle.Left, Width = 330, AutoScroll = true };
            var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
            // With two columns the table fills row by row, so each call puts the label in the left
            // cell and the control in the right cell of a new row.
            void Row(string label, Control control)
            {
                table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(control);
            }
            cComboBox1.Items.AddRange(new object[] { "平均值", "最大值", "最小值" });
            // Each item's position is cast straight to DataSelect below, so this order has to
            // follow the enum's numeric values.
            cComboBox2.Items.AddRange(new object[] { "ALL", "SkipMax_m_Take_n", "SkipMin_m_Take_n", "SkipMin_m_SkipMax_n" });
            panel16.Controls.AddRange(new Control[] { cCheckBoxM, NumericUpM, cCheckBoxN, NumericUpN });
            Row("输入图像", linkControls1);
            Row("ROI1区域", linkControls2);
            Row("ROI2区域", linkControls3);
            Row("基准平面", cCheckPanel);
            Row("取值方式", cComboBox1);
            Row("数据筛选", cComboBox2);
            Row("m / n", panel16);
            Row("ROI1高度", ROI1Height);
            Row("ROI2高度", ROI2Height);
            Row("断差", ROIsubHeight);
            // The window is added before the left panel. The panel, later in the collection, is
            // docked first and takes the left 330 pixels, and the window then fills the rest.
            Controls.Add(hWindow_Final1);
            left.Controls.Add(table);
            Controls.Add(left);

            // A link is written only when the user changed the box (Modified), so a module's
            // constructor that sets linkControls1.Text leaves the module shown here as it is.
            Link(linkControls1, (m, text) => m.Linkstring1 = text);
            Link(linkControls2, (m, text) => m.Linkstring2 = text);
            Link(linkControls3, (m, text) => m.Linkstring3 = text);
            cComboBox1.SelectedIndexChanged += (s, e) => Edit(m =>
                m.model = new[] { ModelSelect.Avg, ModelSelect.Max, ModelSelect.Min }[cComboBox1.SelectedIndex]);
            cComboBox2.SelectedIndexChanged += (s, e) =>
            {
                panel16.Visible = cComboBox2.SelectedIndex != (int)DataSelect.ALL;
                Edit(m => m.select = (DataSelect)cComboBox2.SelectedIndex);
            };
            cCheckPanel.CheckedChanged += (s, e) => Edit(m => m.isdatumplane = cCheckPanel.Checked);
            cCheckBoxM.CheckedChanged += (s, e) => Edit(m => m.isPercentM = cCheckBoxM.Checked);
            cCheckBoxN.CheckedChanged += (s, e) => Edit(m => m.isPercentN = cCheckBoxN.Checked);
            // Minimum stays at the default 0 and Maximum is 100000, so m and n keep that range.
            NumericUpM.ValueChanged += (s, e) => Edit(m => m.m = (int)NumericUpM.Value);
            NumericUpN.ValueChanged += (s, e) => Edit(m => m.n = (int)NumericUpN.Value);
        }

        private void Edit(Action<Heightmeasure> edit)
        {
            if (module != null)
                edit(module);
        }

        private void Link(LinkControl box, Action<Heightmeasure, string> set)
        {
            // One handler serves both events because Pick sets Text first and Modified second, so
            // its change passes the Modified test only on ModifiedChanged. Clearing Modified fires
            // ModifiedChanged again; that nested call finds it false and returns, so each marked
            // change writes once. An empty box stores null.
            EventHandler changed = (s, e) =>
            {
                if (box.Modified)
                {
                    box.Modified = false;
                    Edit(m => set(m, box.Text == "" ? null : box.Text));
                }
            };
            box.TextChanged += changed;
            box.ModifiedChanged += changed;
        }

        /// <summary>
        /// Opens the form on one module: its settings, its links, and its image and regions.
        /// </summary>
        public void ShowModule(Heightmeasure module)
        {
            // The module is stored first, so every control event from here on, including those
            // raised while loading, is written into this module and not the previous one.
            this.module = module;
            module.LoadFrom();
            linkControls1.Text = module.Linkstring1;
            linkControls2.Text = module.Linkstring2;
            linkControls3.Text = module.Linkstring3;
            // Show is non-modal and returns at once, so Getdata runs with the form already on
            // screen.
            Show();
            module.Getdata();
        }
    }
}
// Heightmeasure.cs uses this namespace of the vision program; nothing in it is used, and an
// empty namespace only resolves within the same assembly.
namespace QT.VisionWindow.HAnguarControl
{
}
