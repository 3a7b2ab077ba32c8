/*
 * Exercises the height-measurement module and its singleton settings form with xUnit: sample
 * filtering, form-to-module binding, link setup, input checks, step measurement with and without a
 * datum plane, failing runs, and a binary save and load. Heights builds a synthetic height image
 * and Job adds a module with rectangular ROIs to a freshly named job through Program.Join. Tests
 * then run the job and read the module's named outputs. Every test drives the same static form, so
 * whatever a test sets on it stays there for the tests that follow.
 */
using Halcon_Vision;
using HalconDotNet;
using Kintai.VisionCore;
using QT.HWindowsControl.DrawControl;
using QT.HQT.QT_Height;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;
using ZenviNo;

// The form and the tool tree are single instances.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HeightmeasureTests
{
    /// <summary>
    /// Incremented before each Join, so every job gets a distinct numbered name.
    /// </summary>
    static int jobs;
    static UI_Heightmeasure Form => UI_Heightmeasure.Instance;

    /// <summary>
    /// Wraps Halcon's GenRectangle2: centre (row, col), orientation phi, and half-lengths len1 and
    /// len2, so a rectangle covers about 2·len1+1 by 2·len2+1 pixels.
    /// </summary>
    static HRegion Rectangle(double row, double col, double phi, double len1, double len2)
    {
        var region = new HRegion();
        region.GenRectangle2(row, col, phi, len1, len2);
        return region;
    }

    // A base tilted by 0.02 per row and 0.01 per column, a strip raised by 5 along phi around
    // (50, 130), and two invalid pixels at 0 away from the ROIs.
    static HImageEX Heights(double phi, int format = 0)
    {
        // A real-valued image 200 columns wide and 100 rows high; Format is set before filling.
        var image = new HImageEX { Format = format };
        image.GenImageConst("real", 200, 100);
        for (int r = 0; r < 100; r++)
            for (int c = 0; c < 200; c++)
            {
                // The pixel is rotated into the strip's frame around (50, 130). At phi = 0 this
                // keeps columns 85..175 and rows 38..62, which holds the ROI2 rectangle's columns
                // 90..170 and rows 42..58.
                bool strip = Math.Abs((c - 130) * Math.Cos(phi) - (r - 50) * Math.Sin(phi)) <= 45
                    && Math.Abs((c - 130) * Math.Sin(phi) + (r - 50) * Math.Cos(phi)) <= 12;
                image.SetGrayval(r, c, 10 + 0.02 * r + 0.01 * c + (strip ? 5 : 0));
            }
        // These two pixels lie outside every ROI, so no expected mean below includes them.
        image.SetGrayval(5, 5, 0);
        image.SetGrayval(95, 195, 0);
        return image;
    }

    // As the example joins the module, in a job of its own. The first roi2 ROI2 regions of: the
    // strip, a patch of the base around (85, 130).
    static (Cthread, Heightmeasure) Job(HImageEX image, bool linkRoi1 = true, double phi = 0, int roi2 = 1) =>
        Program.Join("流程" + ++jobs, image,
            linkRoi1 ? new List<HRegion> { Rectangle(50, 40, 0, 20, 20) } : new List<HRegion>(),
            new List<HRegion> { Rectangle(50, 130, phi, 40, 8), Rectangle(85, 130, 0, 40, 5) }.GetRange(0, roi2));

    static object Output(Heightmeasure module, string name) => module.OutPuts[name].Value;

    /// <summary>
    /// Redirects standard output while the action runs and restores it even if an assertion inside
    /// throws.
    /// </summary>
    static string Console(Action action)
    {
        var writer = new StringWriter();
        var old = System.Console.Out;
        System.Console.SetOut(writer);
        try { action(); } finally { System.Console.SetOut(old); }
        return writer.ToString();
    }

    // Ten samples 1..10; m = 3 and n = 5 unless given. NaN: the filtering fails.
    [Theory]
    [InlineData(DataSelect.ALL, ModelSelect.Avg, 5.5)]
    [InlineData(DataSelect.ALL, ModelSelect.Max, 10)]
    [InlineData(DataSelect.ALL, ModelSelect.Min, 1)]
    [InlineData(DataSelect.SkipMax_m_Take_n, ModelSelect.Avg, 5)]
    [InlineData(DataSelect.SkipMax_m_Take_n, ModelSelect.Max, 7)]
    [InlineData(DataSelect.SkipMax_m_Take_n, ModelSelect.Min, 3)]
    [InlineData(DataSelect.SkipMin_m_Take_n, ModelSelect.Avg, 6)]
    [InlineData(DataSelect.SkipMin_m_Take_n, ModelSelect.Max, 8)]
    [InlineData(DataSelect.SkipMin_m_Take_n, ModelSelect.Min, 4)]
    [InlineData(DataSelect.SkipMin_m_SkipMax_n, ModelSelect.Avg, 4.5)]
    [InlineData(DataSelect.SkipMin_m_SkipMax_n, ModelSelect.Max, 5)]
    [InlineData(DataSelect.SkipMin_m_SkipMax_n, ModelSelect.Min, 4)]
    // In percent of the 10 samples: 20% skips 2, 50% takes 5.
    [InlineData(DataSelect.SkipMin_m_Take_n, ModelSelect.Avg, 5, 20, 50, true)]
    // Skipping 5 from each end keeps nothing.
    [InlineData(DataSelect.SkipMin_m_SkipMax_n, ModelSelect.Avg, double.NaN, 5, 5)]
    public void DataFilteringSelectsAndReduces(DataSelect select, ModelSelect model, double expected,
        int m = 3, int n = 5, bool percent = false)
    {
        // The same percent flag is applied to both m and n.
        var module = new Heightmeasure { select = select, model = model, m = m, n = n, isPercentM = percent, isPercentN = percent };
        // Unsorted 1..10. For example, SkipMax_m_Take_n with m = 3 and n = 5 drops 10, 9 and 8 and
        // keeps 7..3, giving average 5, max 7 and min 3. SkipMin_m_SkipMax_n drops 1..3 and 10..6,
        // which leaves 4 and 5.
        var sample = new HTuple(5).TupleConcat(1).TupleConcat(9).TupleConcat(3).TupleConcat(7)
            .TupleConcat(2).TupleConcat(8).TupleConcat(4).TupleConcat(10).TupleConcat(6);
        // The return value must match whether a result is expected, and the result is compared
        // only on success.
        Assert.Equal(!double.IsNaN(expected), module.EVConvert_DataFiltering(sample, out double result));
        if (!double.IsNaN(expected))
            Assert.Equal(expected, result, 9);
    }

    [Fact]
    public void FormShowsTheSettingsAndWritesEditsIntoTheModule()
    {
        var (_, module) = Job(Heights(0));
        var models = new[] { ModelSelect.Avg, ModelSelect.Max, ModelSelect.Min };
        // The model array is ordered to match the combo index, and DataSelect is cast from the
        // same index. With DataSelect 0, panel16 stays hidden.
        for (int i = 0; i < 3; i++)
        {
            module.model = models[i];
            module.select = (DataSelect)i;
            Form.ShowModule(module);
            Assert.Equal(i, Form.cComboBox1.SelectedIndex);
            Assert.Equal(i, Form.cComboBox2.SelectedIndex);
            Assert.Equal(i != 0, Form.panel16.Visible);
        }
        // Each edit below must be written straight into the module by the form's handlers, with no
        // explicit save step.
        Form.cComboBox1.SelectedIndex = 0;
        Form.cComboBox2.SelectedIndex = 0;
        Form.cCheckPanel.Checked = false;
        Form.cCheckBoxM.Checked = true;
        Form.cCheckBoxN.Checked = true;
        Form.NumericUpM.Value = 7;
        Form.NumericUpN.Value = 9;
        Program.Pick(Form.linkControls2, "图像源.其他");
        Assert.Equal(ModelSelect.Avg, module.model);
        Assert.Equal(DataSelect.ALL, module.select);
        Assert.False(Form.panel16.Visible);
        Assert.False(module.isdatumplane);
        Assert.True(module.isPercentM && module.isPercentN);
        Assert.Equal(7, module.m);
        Assert.Equal(9, module.n);
        Assert.Equal("图像源.其他", module.Linkstring2);
    }

    [Fact]
    public void ConstructorLinksTheSelectedJobsFirstImageAndLeavesTheShownModule()
    {
        var (_, shown) = Job(Heights(0));
        shown.Linkstring1 = "图像源.旧图";
        // The second module is created while the first is still shown. It gets the new job's image
        // link, and the link edited into the first module must stay.
        var (_, created) = Job(Heights(0), false);
        Assert.Equal("图像源.高度图", created.Linkstring1);
        Assert.Equal("图像源.旧图", shown.Linkstring1);
    }

    [Fact]
    public void GetdataRefusesANonHeightImageAndClearsALinkToNoOutput()
    {
        // Format 1 marks the image as not a height image, so Getdata fails and prints a message.
        var (_, module) = Job(Heights(0, format: 1));
        Assert.Contains("输入图像不是高度图", Console(() => Assert.False(module.Getdata())));

        (_, module) = Job(Heights(0));
        Program.Pick(Form.linkControls2, "图像源.不存在");
        // A link to a missing output does not fail Getdata; the module prints a message and clears
        // Linkstring2.
        Assert.Contains("链接模块不存在", Console(() => Assert.True(module.Getdata())));
        Assert.Null(module.Linkstring2);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(0.5)]
    public void DatumPlaneMeasuresTheRaisedStrip(double phi)
    {
        var (job, module) = Job(Heights(phi), phi: phi);
        Assert.True(job.Run());
        // The strip rises 5 above the plane z = 10 + 0.02r + 0.01c, so its perpendicular distance
        // is 5 / sqrt(1.0005) ≈ 4.99875. The same value is expected at phi = 0.5, since the strip
        // and ROI2 turn together.
        Assert.Equal(5 / Math.Sqrt(1 + 0.02 * 0.02 + 0.01 * 0.01), (double)Output(module, "ROI2高度结果"), 3);
        Assert.Equal(0.0, Output(module, "ROI1高度结果"));
        // 4.99875 matches 4.999 when rounded to three decimals, which is also the text shown on
        // the form.
        Assert.Equal(4.999, (double)Output(module, "断差结果"), 3);
        Assert.IsType<HPose>(Output(module, "平面拟合姿态"));
        Assert.True(job.ResultsDic.ContainsKey("高度测量1"));
        Assert.Equal("4.999", Form.ROIsubHeight.TextStr);
    }

    [Theory]
    [InlineData(true, 11.4, 3.75)]
    [InlineData(false, 0, 15.15)]
    public void WithoutDatumPlaneTheMeansOverTheRegionsGiveTheStep(bool linkRoi1, double roi1, double step)
    {
        // The values are means of 10 + 0.02r + 0.01c over symmetric rectangles. ROI1 at (50, 40)
        // gives 11.4, the strip ROI gives 17.3 and the base patch gives 13.0. The expected ROI2
        // value, 15.15, is the average of the two region means. Without ROI1, its result is 0 and
        // the step is ROI2 alone.
        var (job, module) = Job(Heights(0), linkRoi1, roi2: 2);
        // Unchecking takes effect on the module just joined and shown, which turns the datum plane
        // off.
        Form.cCheckPanel.Checked = false;
        Assert.True(job.Run());
        Assert.Equal(roi1, (double)Output(module, "ROI1高度结果"), 9);
        Assert.Equal(15.15, (double)Output(module, "ROI2高度结果"), 9);
        Assert.Equal(step, (double)Output(module, "断差结果"), 9);
    }

    // No ROI2 region, or a filter that drops every sample (100% from the top).
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 100)]
    public void NoRoi2RegionOrNoSampleLeftFailsTheRun(int roi2, int n)
    {
        // With roi2 = 0 the ROI2 list is empty. With n = 100 percent, every sample is skipped from
        // the top.
        var (job, module) = Job(Heights(0), roi2: roi2);
        module.select = DataSelect.SkipMin_m_SkipMax_n;
        module.isPercentN = true;
        module.n = n;
        Assert.False(job.Run());
        Assert.Equal(false, Output(module, "模块运行状态"));
    }

    [Fact]
    public void ASavedAndLoadedModuleKeepsItsSettingsAndRunsAgain()
    {
        var (job, module) = Job(Heights(0));
        Form.cComboBox1.SelectedIndex = 1;
        Form.NumericUpN.Value = 8;
        // This run's outputs are the reference for the loaded copy below.
        job.Run();
        var formatter = new BinaryFormatter();
        var stream = new MemoryStream();
        formatter.Serialize(stream, module);
        stream.Position = 0;
        var loaded = (Heightmeasure)formatter.Deserialize(stream);
        Assert.Equal(ModelSelect.Max, loaded.model);
        Assert.Equal(8, loaded.n);
        Assert.Equal(new[] { module.Linkstring1, module.Linkstring2, module.Linkstring3 },
            new[] { loaded.Linkstring1, loaded.Linkstring2, loaded.Linkstring3 });

        // The loaded copy goes into slot 1 of the job's tool list, and its new run must reproduce
        // the ROI2 result produced before saving.
        job.ToolList[1] = loaded;
        Assert.True(job.Run());
        Assert.Equal(Output(module, "ROI2高度结果"), Output(loaded, "ROI2高度结果"));
    }
}
