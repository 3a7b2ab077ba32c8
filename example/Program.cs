// The vision program's part, and no more: a job whose source module outputs a height image and
// the ROI regions, a Heightmeasure linked to them through its form, one run, every output printed.
using Halcon_Vision;
using HalconDotNet;
using Kintai.VisionCore;
using QT.HQT.QT_Height;
using QT.HWindowsControl.DrawControl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZenviNo;
using ZenviNo.VisionForm.UI_DorpMenu;

class Source : ToolBase
{
    public override bool ExeModule() => true;
}

public static class Program
{
    static double[] Numbers(string text) =>
        text.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();

    static string Show(object value) =>
        value is HPose pose ? ((HTuple)pose).ToString()
        : value is IEnumerable list && !(value is string) ? "[" + string.Join(", ", list.Cast<object>().Select(Show)) + "]"
        : Convert.ToString(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// A job whose source module outputs the image and the ROI lists, selected in the tool tree;
    /// Heightmeasure created in it, the form opened on it, and the ROIs picked by the user (no
    /// ROI1 link when there are no ROI1 regions).
    /// </summary>
    public static (Cthread job, Heightmeasure module) Join(string jobName, HImageEX image, List<HRegion> roi1, List<HRegion> roi2)
    {
        var job = new Cthread(jobName);
        var source = new Source();
        source.ModuleParam.ModuleName = "图像源";
        source.AddOutPutParam("高度图", DataType.Image.ToString(), image);
        source.AddOutPutParam("ROI1区域", DataType.RegionList.ToString(), roi1);
        source.AddOutPutParam("ROI2区域", DataType.RegionList.ToString(), roi2);
        job.ToolList.Add(source);
        var tree = UI_Tool.M_instance.jobView;
        tree.SelectedNode = tree.Nodes.Add(job.jobName);

        var module = new Heightmeasure();
        module.ModuleParam.ModuleName = "高度测量1";
        job.ToolList.Add(module);
        var form = UI_Heightmeasure.Instance;
        form.ShowModule(module);
        if (roi1.Count > 0)
            Pick(form.linkControls2, "图像源.ROI1区域");
        Pick(form.linkControls3, "图像源.ROI2区域");
        return (job, module);
    }

    /// <summary>The user's pick in a link box.</summary>
    public static void Pick(LinkControl box, string link)
    {
        box.Text = link;
        box.Modified = true;
    }

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Example.exe HEIGHTS.txt [--scale x,y,z] [--roi1 row,col,phi,len1,len2]... --roi2 row,col,phi,len1,len2 [--roi2 ...] [--show]");
            return 2;
        }
        double[] scale = { 1, 1, 1 };
        var rois = new Dictionary<string, List<HRegion>> { ["--roi1"] = new List<HRegion>(), ["--roi2"] = new List<HRegion>() };
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--scale")
                scale = Numbers(args[++i]);
            else if (rois.ContainsKey(args[i]))
            {
                double[] r = Numbers(args[i + 1]);
                var region = new HRegion();
                region.GenRectangle2(r[0], r[1], r[2], r[3], r[4]);
                rois[args[i++]].Add(region);
            }
        }
        double[][] rows = File.ReadAllLines(args[0]).Where(l => l.Trim() != "").Select(Numbers).ToArray();
        var image = new HImageEX { ScaleX = scale[0], ScaleY = scale[1], ScaleZ = scale[2], Format = 0 };
        image.GenImageConst("real", rows[0].Length, rows.Length);
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                image.SetGrayval(r, c, rows[r][c]);

        var (job, module) = Join("流程1", image, rois["--roi1"], rois["--roi2"]);
        bool ok = job.Run();
        foreach (var output in module.OutPuts)
            Console.WriteLine(output.Key + ": " + Show(output.Value.Value));
        if (args.Contains("--show"))
            Application.Run(UI_Heightmeasure.Instance);
        return ok ? 0 : 1;
    }
}
