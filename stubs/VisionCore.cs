// Stand-in for the vision program's Kintai.VisionCore: modules, jobs that hold and run them, and
// the program's shared helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using QT.VisionWindow;
using ZenviNo.VisionForm.UI_DorpMenu;

namespace Kintai.VisionCore
{
    public enum DataType { Bool, Double, DoubleList, OPose, Image, RegionList }

    [Serializable]
    public class ModuleParam
    {
        /// <summary>The module's name in its job.</summary>
        public string ModuleName;
    }

    /// <summary>A module of a job.</summary>
    [Serializable]
    public abstract class ToolBase
    {
        private static ImageWindowControl imageWindow;
        public ModuleParam ModuleParam = new ModuleParam();
        /// <summary>Each output by name: its type and its value.</summary>
        public Dictionary<string, KeyValuePair<string, object>> OutPuts = new Dictionary<string, KeyValuePair<string, object>>();

        public void AddOutPutParam(string name, string type, object value) =>
            OutPuts[name] = new KeyValuePair<string, object>(type, value);

        /// <summary>The job that holds this module, else the job selected in the tool tree.</summary>
        public Cthread GetJoeName() =>
            Cthread.Jobs.FirstOrDefault(j => j.ToolList.Contains(this))
            ?? Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text);

        /// <summary>The main window's image control.</summary>
        public ImageWindowControl GetImageWindowControl() => imageWindow ?? (imageWindow = new ImageWindowControl());

        public abstract bool ExeModule();
    }

    /// <summary>A job: its modules, run in order. A link string names "module.output".</summary>
    public class Cthread
    {
        internal static readonly List<Cthread> Jobs = new List<Cthread>();
        public string jobName;
        public List<ToolBase> ToolList = new List<ToolBase>();
        public Dictionary<string, List<CommonResult>> ResultsDic;

        public Cthread(string name)
        {
            jobName = name;
            Jobs.Add(this);
        }

        public static Cthread FindJobByName(string name) => Jobs.FirstOrDefault(j => j.jobName == name);

        public bool Run()
        {
            bool ok = true;
            foreach (var tool in ToolList)
                ok &= tool.ExeModule();
            return ok;
        }

        /// <summary>The link of the first image output among the job's modules.</summary>
        public string GetoneImage() =>
            ToolList.SelectMany(t => t.OutPuts.Where(o => o.Value.Key == DataType.Image.ToString())
                .Select(o => t.ModuleParam.ModuleName + "." + o.Key)).FirstOrDefault();

        /// <summary>The value of the linked output of that type, or null.</summary>
        public object GeOutPutParamByName(string link, DataType type)
        {
            int dot = link.LastIndexOf('.');
            var tool = dot < 0 ? null : ToolList.FirstOrDefault(t => t.ModuleParam.ModuleName == link.Substring(0, dot));
            return tool != null && tool.OutPuts.TryGetValue(link.Substring(dot + 1), out var output)
                && output.Key == type.ToString() ? output.Value : null;
        }
    }

    [Serializable]
    public class CommonResult
    {
    }

    public static class Log
    {
        public static void SaveError(Exception ex) => Console.Error.WriteLine(ex);
    }

    public static class CloneObject
    {
        public static T DeepCopy<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
