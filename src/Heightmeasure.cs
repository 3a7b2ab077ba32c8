/*
 * Measures heights and a step height on a height image inside a vision job. Getdata resolves up to
 * three links from the job (the height image, the ROI1 reference regions and the ROI2 measured
 * regions) and draws them. ExeModule calls it first on every run, since it also supplies the image
 * scales. ExeModule then strips pixels near the image minimum and measures ROI2 in one of two
 * ways: against a plane fitted to the ROI1 points, using countROIxy, valueheight and
 * EVConvert_DataFiltering, or by plain region means. It publishes ROI1, ROI2 and their difference
 * as outputs. LoadFrom copies the saved filter settings into the shared UI_Heightmeasure form, and
 * the OnDeserialized handler rebuilds the non-serialized working lists, regions and images after
 * loading.
 */
using HalconDotNet;
using Halcon_Vision;
using Kintai.VisionCore;
using ZenviNo.VisionForm.UI_DorpMenu;
using QT.HQT.QT_Height;
using QT.HWindowsControl.DrawControl;
using QT.VisionWindow;
using QT.VisionWindow.HAnguarControl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace ZenviNo
{
    /// <summary>
    /// Persisted with the job: link names, filter settings, flags, resolutions and the measured
    /// ranges are serialized, while images, regions, result lists and the job reference are
    /// [NonSerialized] and rebuilt after loading or on each run.
    /// </summary>
    [Serializable]
    [Category("模块列表")]
    [DisplayName("高度测量")]
    public class Heightmeasure : ToolBase
    {
        #region Members
        /// <summary>
        /// Job that owns this module; Getdata resolves it lazily through GetJoeName, and ExeModule
        /// uses it to look up linked outputs and to store this module's results.
        /// </summary>
        [NonSerialized] private Cthread unitCell = null;
        /// <summary>
        /// Height image fetched through Linkstring1; Getdata rejects it unless its Format is 0.
        /// </summary>
        [NonSerialized] private HImageEX intputImage = null;
        [NonSerialized] private HObjectModel3D h_ObjectModel3D = null;
        private int h_Width;
        private int h_height;
        private HTuple h_Row1=null, h_Col1=null;
        /// <summary>
        /// Names of the linked job outputs: Linkstring1 is the height image, Linkstring2 the ROI1
        /// reference regions and Linkstring3 the ROI2 measured regions. Getdata resets the last two
        /// to null when their output cannot be found.
        /// </summary>
        internal string Linkstring1 = null; 
        internal string Linkstring2 = null;
        internal string Linkstring3 = null;
        [NonSerialized] private object sender1 = new object();
        [NonSerialized] private object sender2 = new object();
        [NonSerialized] private object sender3 = new object();
        /// <summary>
        /// ROI1 reference regions come from Linkstring2 and ROI2 measured regions from Linkstring3;
        /// both are replaced on each successful Getdata.
        /// </summary>
        [NonSerialized] private List<HRegion> Listregion1 = new List<HRegion>();
        [NonSerialized] private List<HRegion> Listregion2 = new List<HRegion>();
        /// <summary>
        /// Working unions; at the start of every run ExeModule reseeds each from the first region
        /// of its list and then merges the rest.
        /// </summary>
        [NonSerialized] private HRegion unionregion1 = new HRegion();
        [NonSerialized] private HRegion unionregion2 = new HRegion();
        /// <summary>
        /// Per-region heights and standard deviations collected during a run; the ROI2 lists are
        /// published as output arrays.
        /// </summary>
        [NonSerialized] private List<double> h_deviationlist1 = new List<double>();
        [NonSerialized] private List<double> h_deviationlist2 = new List<double>();
        [NonSerialized] private List<double> h_meanlist1 = new List<double>();
        [NonSerialized] private List<double> h_meanlist2 = new List<double>();
        /// <summary>
        /// ROI1 and ROI2 heights of the current run; their difference h_mean2 - h_mean1 is
        /// published as the step result.
        /// </summary>
        [NonSerialized] private double h_deviation1 = 0;
        [NonSerialized] private double h_deviation2 = 0;
        [NonSerialized] private double h_mean1 = 0;
        [NonSerialized] private double h_mean2 = 0;
        [NonSerialized] private CommonResult commonResult = new CommonResult();
        [NonSerialized] private List<CommonResult> ResultsList = new List<CommonResult>();

        // 高度测量参数
        internal bool isPercentM = false;
        /// <summary>
        /// When set, m or n is a percentage of the sample count instead of an absolute count;
        /// EVConvert_DataFiltering rounds the result down.
        /// </summary>
        internal bool isPercentN = false;
        /// <summary>
        /// Skip and take counts for the filter; with 10 samples and the defaults, SkipMax_m_Take_n
        /// keeps the 4th to 8th largest values.
        /// </summary>
        internal int m = 3;
        internal int n = 5;
        internal DataSelect select = DataSelect.SkipMax_m_Take_n;
        /// <summary>
        /// Original sample positions kept by the last filter call, in the order they were taken.
        /// </summary>
        [NonSerialized] private List<long> selectIndexVector = new List<long>();
        internal ModelSelect model = ModelSelect.Avg;
        /// <summary>
        /// Positions behind the last filter result; it is maintained only while the list is not
        /// null, and what its positions refer to depends on model.
        /// </summary>
        [NonSerialized] private List<long> useIndexVector = new List<long>();
        /// <summary>
        /// Chooses between fitting a plane to ROI1 and taking plain mean heights; it only matters
        /// when ROI1 regions are linked.
        /// </summary>
        internal bool isdatumplane = true;
        /// <summary>
        /// Orientation of the ROI2 region last passed to countROIxy; valueheight reuses it for its
        /// sampling square.
        /// </summary>
        private HTuple h_Phi = new HTuple();
        /// <summary>
        /// Gray range of the height image, recomputed each run and used to cut away pixels near the
        /// minimum.
        /// </summary>
        private double h_min = 0;
        private double h_max = 0;
        private double h_range = 0;

        private HTuple h_OX = new HTuple();
        private HTuple h_OY = new HTuple();
        private HTuple h_OZ = new HTuple();
        private HTuple h_NX = new HTuple();
        private HTuple h_NY = new HTuple();
        private HTuple h_NZ = new HTuple();
        private HTuple h_Meanresidual = new HTuple();
        /// <summary>
        /// Scale factors copied from the input image in Getdata; ExeModule multiplies the
        /// coordinate and height images by them before building 3D points.
        /// </summary>
        private double xResolution = 1; 
        private double yResolution = 1;
        private double zResolution = 1;
        /// <summary>
        /// Coordinate images built in the datum-plane path: ImageSurface holds each pixel's row and
        /// ImageSurface1 its column.
        /// </summary>
        [NonSerialized] private HImage ImageSurface = new HImage();
        [NonSerialized] private HImage ImageSurface1 = new HImage();
        /// <summary>
        /// Inverted pose of the fitted plane and its primitive parameters from the last datum-plane
        /// run; valueheight evaluates sample points against parameter.
        /// </summary>
        [NonSerialized] private HPose Pose_Plane = new HPose();
        [NonSerialized] private HTuple parameter = new HTuple();
        #endregion
        #region Constructor
        /// <summary>
        /// Creating the module links the first image of the job selected in the job tree, shows the
        /// link on the form and loads the links. Any failure, such as no selected node, is only
        /// logged, so construction still completes.
        /// </summary>
        public Heightmeasure()
        {
            try
            {
                this.Linkstring1 = Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).GetoneImage();
                UI_Heightmeasure.Instance.linkControls1.Text = Linkstring1;
                Getdata();

            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
            }

        }
        #endregion
        #region Methods
        /// <summary>
        /// 获取参数
        /// </summary>
        internal bool Getdata()
        {
            // Links are resolved in order, then drawn. The method returns false when the image is
            // not a height image or when an exception escapes; for example, a missing image makes
            // the Format read throw, and the catch turns that into false.
            try
            {
                if (unitCell == null)
                {
                    // After deserialization unitCell is null again, so the first call re-resolves
                    // the job.
                    unitCell = GetJoeName();
                }
                if (Linkstring1 != null)
                {
                    DataType datatype = UI_Heightmeasure.Instance.linkControls1.DataType;
                    sender1 = unitCell.GeOutPutParamByName(Linkstring1, datatype);
                    intputImage = (HImageEX)sender1;
                    // Only Format 0 is accepted; any other value reports that the input is not a
                    // height image and stops the run.
                    if ((int)intputImage.Format != 0)
                    {
                        UI_Out.M_instance.Output("输入图像不是高度图，无法测量！！！", Color.Red);
                        return false;
                    }
                    // The scales come from the image, so every run must pass through here before
                    // any height is computed.
                    xResolution = intputImage.ScaleX;
                    yResolution = intputImage.ScaleY;
                    zResolution = intputImage.ScaleZ;
                }
                if (Linkstring2 != null)
                {
                    DataType datatype = UI_Heightmeasure.Instance.linkControls2.DataType;
                    sender2 = unitCell.GeOutPutParamByName(Linkstring2, datatype);
                    // A missing output clears the link, so later runs skip it until it is
                    // relinked. For ROI1 this sends ExeModule down the no-reference path.
                    if (sender2 == null)
                    {
                        UI_Out.M_instance.Output("链接模块不存在", Color.Red);
                        Linkstring2 = null;
                    }
                    else
                    {
                        try
                        {
                            // A failed cast only reports the error; Listregion1 keeps the regions
                            // from the previous successful link.
                            this.Listregion1 = (List<HRegion>)sender2;
                        }
                        catch
                        {
                            UI_Out.M_instance.Output("区域链接失败！", Color.Red);
                        }
                    }
                }
                if (Linkstring3 != null)
                {
                    DataType datatype = UI_Heightmeasure.Instance.linkControls3.DataType;
                    sender3 = unitCell.GeOutPutParamByName(Linkstring3, datatype);
                    if (sender3 == null)
                    {
                        UI_Out.M_instance.Output("链接模块不存在", Color.Red);
                        Linkstring3 = null;
                    }
                    else
                    {
                        try
                        {
                            this.Listregion2 = (List<HRegion>)sender3;
                        }
                        catch
                        {
                            UI_Out.M_instance.Output("区域链接失败！", Color.Red);
                        }
                    }
                }
                // The image is shown on the module form only when the form is open and the
                // selected job is this module's job. Regions go to that form whenever it is open,
                // and otherwise to the main image window.
                if (intputImage != null)
                {
                    if (UI_Heightmeasure.Instance.Visible)
                    {
                        if (unitCell.jobName == Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).jobName)
                        {
                            UI_Heightmeasure.Instance.hWindow_Final1.HobjectToHimage(intputImage);
                        }
                    }
                    if (this.Listregion1 != null)
                    {
                        for (int i = 0; i < this.Listregion1.Count; i++)
                        {
                            if (UI_Heightmeasure.Instance.Visible)
                            {
                                UI_Heightmeasure.Instance.hWindow_Final1.DispObj(this.Listregion1[i],"#f300f0");
                            }
                            else
                            {
                                GetImageWindowControl().hwc_imageWindow.DispObj(this.Listregion1[i], "#f300f0");
                            }
                        }
                    }
                    if (this.Listregion2 != null)
                    {
                        for (int i = 0; i < this.Listregion2.Count; i++)
                        {
                            if (UI_Heightmeasure.Instance.Visible)
                            {
                                UI_Heightmeasure.Instance.hWindow_Final1.DispObj(this.Listregion2[i],"green");
                            }
                            else
                            {
                                GetImageWindowControl().hwc_imageWindow.DispObj(this.Listregion2[i], "green");
                            }
                        }
                    }

                }
                return true;
            }
            catch
            {
                UI_Out.M_instance.Output("获取对象失败", Color.Red);
                return false;
            }
        }
        /// <summary>
        /// 加载参数
        /// </summary>
        internal void LoadFrom()
        {
            // Copies the saved settings into the shared form. The combo box indices follow the
            // DataSelect order, and the m/n panel is hidden only for ALL, since the counts are
            // unused there.
            switch (this.select)
            {
                case DataSelect.ALL:
                    UI_Heightmeasure.Instance.cComboBox2.SelectedIndex = 0;
                    UI_Heightmeasure.Instance.panel16.Visible = false;
                    break;
                case DataSelect.SkipMax_m_Take_n:
                    UI_Heightmeasure.Instance.cComboBox2.SelectedIndex = 1;
                    UI_Heightmeasure.Instance.panel16.Visible = true;
                    break;
                case DataSelect.SkipMin_m_Take_n:
                    UI_Heightmeasure.Instance.cComboBox2.SelectedIndex = 2;
                    UI_Heightmeasure.Instance.panel16.Visible = true;
                    break;
                case DataSelect.SkipMin_m_SkipMax_n:
                    UI_Heightmeasure.Instance.cComboBox2.SelectedIndex = 3;
                    UI_Heightmeasure.Instance.panel16.Visible = true;
                    break;
            }
            // The model indices differ from the case order here: Avg is entry 0, Max is 1 and Min
            // is 2.
            switch (this.model)
            {
                case ModelSelect.Max:
                    UI_Heightmeasure.Instance.cComboBox1.SelectedIndex = 1;
                    break;
                case ModelSelect.Avg:
                    UI_Heightmeasure.Instance.cComboBox1.SelectedIndex = 0;
                    break;
                case ModelSelect.Min:
                    UI_Heightmeasure.Instance.cComboBox1.SelectedIndex = 2;
                    break;
            }
            if (this.isdatumplane)
            {
                UI_Heightmeasure.Instance.cCheckPanel.Checked = true;
            }
            else
            {
                UI_Heightmeasure.Instance.cCheckPanel.Checked = false;
            }
            if (this.isPercentM)
            {
                UI_Heightmeasure.Instance.cCheckBoxM.Checked = true;
            }
            else
            {
                UI_Heightmeasure.Instance.cCheckBoxM.Checked = false;
            }
            if (this.isPercentN)
            {
                UI_Heightmeasure.Instance.cCheckBoxN.Checked = true;
            }
            else
            {
                UI_Heightmeasure.Instance.cCheckBoxN.Checked = false;
            }
            
            UI_Heightmeasure.Instance.NumericUpM.Value = this.m;
            UI_Heightmeasure.Instance.NumericUpN.Value = this.n;

        }
        #region 方法
        /// <summary> 
        /// 筛选
        /// </summary>
        /// <param name="dataVector">输入数组</param>
        /// <param name="result">筛选结果</param>
        internal bool EVConvert_DataFiltering(HTuple dataVector, out double result)
        {
            try
            {
                // Each call starts from an empty selection. When the previous call used Avg,
                // useIndexVector is this same list object and is emptied too.
                if (selectIndexVector == null)
                    selectIndexVector = new List<long>();
                else
                    selectIndexVector.Clear();
                HTuple hv_Selected = new HTuple();
                result = 0;
                HTuple hv_Data = new HTuple();
                // Index bookkeeping runs only while useIndexVector exists; the values themselves
                // are filtered either way.
                bool recordIndices = useIndexVector != null;
                if (dataVector.Length == 0)
                {
                    UI_Out.M_instance.Output("筛选失败", Color.Red);
                    // An empty input fails before any sorting or counting.
                    return false;
                }
                int count = dataVector.Length;
                hv_Data = dataVector.Clone();
                // hv_SortIndex lists original positions in ascending order of value, so
                // sortIndex[k] is the index of the k-th smallest sample.
                HTuple hv_SortIndex = hv_Data.TupleSortIndex();
                int mCount;
                int nCount;
                if (this.isPercentM)
                {
                    // Percentages use integer division and round down: 50 samples with m = 3 give
                    // mCount = 1, and any count under 34 gives 0.
                    mCount = count * this.m / 100;
                }
                else
                {
                    mCount = this.m;
                }
                if (this.isPercentN)
                {
                    nCount = count * this.n / 100;
                }
                else
                {
                    nCount = this.n;
                }
                long[] sortIndex = hv_SortIndex.LArr;
                double[] data = hv_Data.DArr;
                if (recordIndices)
                {
                    this.useIndexVector.Clear();
                }
                switch (this.select)
                {
                    // ALL keeps every value in its original order; selectIndexVector gets a copy
                    // of the full ascending sort order.
                    case DataSelect.ALL:
                        hv_Selected = hv_Data;
                        if (recordIndices)
                        {
                            this.selectIndexVector =
                                new List<long>(CloneObject.DeepCopy<long[]>(sortIndex));
                        }

                        break;
                    case DataSelect.SkipMax_m_Take_n:
                        // Walks from the largest value down. The top mCount positions are skipped,
                        // then the next nCount are taken. With 10 samples, m = 3 and n = 5, sorted
                        // positions 9..7 are skipped and 6..2 are kept. If mCount + nCount exceeds
                        // the count, fewer values are kept.
                        for (int rank = count - 1; rank >= 0; --rank)
                        {
                            if (rank > count - 1 - mCount)
                            {
                            }
                            else if (rank > count - 1 - mCount - nCount)
                            {
                                long dataIndex = sortIndex[rank];
                                hv_Selected.Append(data[dataIndex]);
                                if (recordIndices)
                                {
                                    this.selectIndexVector.Add(dataIndex);
                                }
                            }
                        }

                        break;
                    case DataSelect.SkipMin_m_Take_n:
                        // Skips the mCount smallest values and keeps the next nCount. With 10 samples,
                        // m = 3 and n = 5, sorted positions 3..7 are kept.
                        for (int rank = 0; rank < count; ++rank)
                        {
                            if (rank < mCount)
                            {
                            }
                            else if (rank < mCount + nCount)
                            {
                                long dataIndex = sortIndex[rank];
                                hv_Selected.Append(data[dataIndex]);
                                if (recordIndices)
                                {
                                    this.selectIndexVector.Add(dataIndex);
                                }
                            }
                        }

                        break;
                    // Drops the mCount smallest and the nCount largest values. With 10 samples, m
                    // = 3 and n = 5, only sorted positions 3 and 4 remain. When mCount + nCount
                    // reaches the count, nothing is kept and the call fails below.
                    case DataSelect.SkipMin_m_SkipMax_n:
                        for (int rank = 0; rank < count; ++rank)
                        {
                            if (rank < mCount)
                            {
                            }
                            else if (rank < count - nCount)
                            {
                                long dataIndex = sortIndex[rank];
                                hv_Selected.Append(data[dataIndex]);
                                if (recordIndices)
                                {
                                    this.selectIndexVector.Add(dataIndex);
                                }
                            }
                        }

                        break;
                }
                // An empty selection fails the call, and valueheight turns that failure into an
                // exception.
                if (hv_Selected.Length == 0)
                {
                    UI_Out.M_instance
                        .Output(
                            "数组总个数: %1,筛选到的数据长度为0,筛选失败,请检查筛选参数",
                            Color.Red);
                    return false;
                }

                // Max and Min are found through a second ascending sort of the selected values.
                HTuple hv_SelectedSortIndex = hv_Selected.TupleSortIndex();
                long selectedCount = hv_SelectedSortIndex.Length;
                // Sentinel returned when model matches none of the cases.
                double value = -99999999.0;
                switch (this.model)
                {
                    case ModelSelect.Max:
                        // maxIndex is a position within hv_Selected, not within the original
                        // dataVector.
                        long maxIndex = hv_SelectedSortIndex[selectedCount - 1].I;
                        value = hv_Selected[maxIndex];
                        if (recordIndices)
                        {
                            useIndexVector.Add(maxIndex);
                        }
                        break;
                    // Avg makes useIndexVector the same list as selectIndexVector, so it holds
                    // original positions, whereas Max and Min add one position within hv_Selected.
                    case ModelSelect.Avg:
                        value = hv_Selected.TupleMean();
                        if (recordIndices)
                        {
                            this.useIndexVector = this.selectIndexVector;
                        }
                        break;
                    case ModelSelect.Min:
                        // Min takes the first entry of the ascending sort of the selection.
                        long minIndex = hv_SelectedSortIndex[0].I;
                        value = hv_Selected[minIndex];
                        if (recordIndices)
                        {
                            this.useIndexVector.Add(minIndex);
                        }
                        break;
                }
                result = value;
                return true;
            }
            catch (Exception ex)
            {
                // On an exception the sentinel is returned and the error is logged.
                result = -99999999.0;
                Log.SaveError(ex);
                return false;
            }
        }
        /// <summary>
        /// Samples a 20 x 20 pixel rotated rectangle centred at (hv_roiX1, hv_roiY1), using the
        /// h_Phi left by the last countROIxy call, so countROIxy must run first. Each sample is
        /// evaluated as a*x + b*y + c*z - d against the fitted plane parameters, and the samples
        /// are then reduced by EVConvert_DataFiltering; if that fails, it throws and the run fails.
        /// </summary>
        private double valueheight(HTuple hv_roiX1, HTuple hv_roiY1, HTuple ParamValue,
            HImage X, HImage Y, HImage Z)
        {
            HTuple hv_Rows = new HTuple();
            HTuple hv_Cols = new HTuple();
            HTuple grayval1 = new HTuple();
            HTuple grayval2 = new HTuple();
            HTuple grayval3 = new HTuple();
            HRegion rectangle2 = new HRegion();
            HTuple offset = new HTuple();
            // Half-lengths of 10 give the 20 x 20 sampling square, rotated by the region
            // orientation. The first coordinate is used as the row and the second as the column.
            rectangle2.GenRectangle2(hv_roiX1, hv_roiY1, h_Phi, 10, 10);
            rectangle2.GetRegionPoints(out hv_Rows, out hv_Cols);
            // Each image is read at the same region pixels, so the three value lists line up entry
            // by entry.
            grayval1 = X.GetGrayvalInterpolated(hv_Rows, hv_Cols, "bilinear");
            grayval2 = Y.GetGrayvalInterpolated(hv_Rows, hv_Cols, "bilinear");
            grayval3 = Z.GetGrayvalInterpolated(hv_Rows, hv_Cols, "bilinear");
            for (int i = 0; i < grayval1.Length; i++)
            {
                // With a unit normal in the first three parameters, this is the signed distance
                // from the plane; for example, normal (0, 0, 1) with d = 2 turns z = 2.5 into 0.5.
                HTuple temp = (grayval1[i] * ParamValue[0]) + (grayval2[i] * ParamValue[1]) + (grayval3[i] * ParamValue[2]) - ParamValue[3];
                offset[i] = temp;
            }
            offset = offset.TupleSort();
            HTuple resultsTemp = offset.Clone();
            double tempdata = 0;
            bool returnFlag = EVConvert_DataFiltering(resultsTemp,  out tempdata);
            
            // A failed filter becomes an exception, so ExeModule's catch marks the whole run as
            // failed.
            if (!returnFlag)
                throw new Exception("筛选失败");
            return tempdata;
        }
        /// <summary>
        /// Finds two sample points hv_distance pixels either side of the region's centre of
        /// gravity, along its orientation line, and stores the orientation in h_Phi for
        /// valueheight. The X outputs are rows and the Y outputs are columns, and point 1 never
        /// lies on the smaller-column side. With phi = 0 and distance 30, point 1 is (row, column +
        /// 30) and point 2 is (row, column - 30).
        /// </summary>
        private void countROIxy(HRegion region2, HTuple hv_distance, out HTuple hv_roiX1, out HTuple hv_roiX2,
            out HTuple hv_roiY1, out HTuple hv_roiY2)
        {

            HTuple paramsphi = new HTuple();
            HTuple row = 0, column = 0;
            region2.AreaCenter(out row, out column);
            h_Phi = region2.OrientationRegion();
            paramsphi.Dispose();
            using (new HDevDisposeHelper())
            {
                paramsphi = h_Phi.TupleSin() / h_Phi.TupleCos();

            }

            using (new HDevDisposeHelper())
            {
                // Rows point down, so the row offset is -distance·tan/√(1+tan²), which is
                // -distance·|sin| with the sign of tan.
                hv_roiX1 = row - hv_distance * paramsphi / ((1 + paramsphi * paramsphi).TupleSqrt());

            }

            using (new HDevDisposeHelper())
            {
                hv_roiX2 = row + hv_distance * paramsphi / ((1 + paramsphi * paramsphi).TupleSqrt());

            }

            using (new HDevDisposeHelper())
            {
                // The column offset is distance/√(1+tan²), which is distance·|cos|. With phi =
                // pi/4 and distance 30 both offsets are about 21.2, which puts point 1 at (row -
                // 21.2, column + 21.2).
                hv_roiY1 = column + hv_distance / ((1 + paramsphi * paramsphi).TupleSqrt());
            }

            using (new HDevDisposeHelper())
            {
                hv_roiY2 = column - hv_distance / ((1 + paramsphi * paramsphi).TupleSqrt());
            }
        }

        #endregion

        #region Serializable overrides
        /// <summary>
        /// 模块执行器
        /// </summary>
        public override bool ExeModule()
        {
            // Run order: load links and scales, reset results, strip near-minimum pixels, measure
            // ROI1 and ROI2 by one of three paths, then publish. Any exception publishes a false
            // run state.
            try
            {
                // Only the ROI1 values are reset here; h_mean1 stays 0 in the paths that do not
                // measure ROI1.
                this.h_mean1 = 0;
                this.h_deviation1 = 0;
                bool flag = Getdata();
                if (flag == false)
                {
                    UI_Out.M_instance.Output("获取参数有误", Color.Red);
                    return false;
                }
                // The previous run's 3D model is released before a new one is made.
                this.h_ObjectModel3D?.Dispose();
                this.h_ObjectModel3D = new HObjectModel3D();
                this.commonResult = new CommonResult();
                if (this.intputImage == null)
                {
                    UI_Out.M_instance.Output("输入图像有误", Color.Red);
                    return false;
                }
                intputImage.GetImageSize(out h_Width, out h_height);
                if (ResultsList == null)
                    ResultsList = new List<CommonResult>();
                else if (ResultsList.Count > 0)
                    ResultsList.Clear();

                // The job's result table gets this module's list on first use; after that the
                // stored list is cleared instead of replaced.
                if (unitCell.ResultsDic == null)
                    unitCell.ResultsDic = new Dictionary<string, List<CommonResult>>();
                if (!unitCell.ResultsDic.ContainsKey(this.ModuleParam.ModuleName))
                {
                    unitCell.ResultsDic.Add(this.ModuleParam.ModuleName, ResultsList);
                }
                else
                {
                    unitCell.ResultsDic[this.ModuleParam.ModuleName].Clear();
                }
                // The first ROI1 region seeds the union, and the merge loop below adds the others.
                if (this.Linkstring2 != null)
                {
                    if (this.unionregion1 == null)
                        this.unionregion1 = new HRegion();
                    else
                    {
                        this.unionregion1 = this.Listregion1[0];
                    }
                }
                // Listregion2 must hold at least one region, because indexing an empty list throws
                // and fails the run.
                if (this.unionregion2 == null)
                    this.unionregion2 = new HRegion();
                else
                {
                    this.unionregion2 = this.Listregion2[0];
                }
                if (this.Linkstring2 != null)
                {
                    if (h_deviationlist1 == null)
                        h_deviationlist1 = new List<double>();
                    else
                        h_deviationlist1.Clear();
                }
                if (h_deviationlist2 == null)
                    h_deviationlist2 = new List<double>();
                else
                    h_deviationlist2.Clear();
                if (this.Linkstring2 != null)
                {
                    if (h_meanlist1 == null)
                        h_meanlist1 = new List<double>();
                    else
                        h_meanlist1.Clear();
                }
                if (h_meanlist2 == null)
                    h_meanlist2 = new List<double>();
                else
                    h_meanlist2.Clear();
                //查找最小像素值
                HRegion domain = intputImage.GetDomain();
                #region 减缺陷前的参数
                // Minimum and maximum over the whole image domain, with no percentage clipping.
                intputImage.MinMaxGray(domain, 0, out h_min, out h_max, out h_range);
                //去除缺陷
                HImage gainImg = intputImage.Clone();
                // Pixels within 2 height units of the image minimum are treated as defects and
                // removed from gainImg's domain. With a minimum of -10, everything from -10 to -8
                // is left out of all later means and fits.
                HRegion roi = gainImg.Threshold(h_min, h_max);
                HRegion roitemp= intputImage.Threshold(h_min, h_min+2);
                roi = roi.Difference(roitemp);
                gainImg = gainImg.ReduceDomain(roi);
                #endregion

                if (this.Linkstring2 != null)
                {
                    // Starts at 1 because region 0 already seeds the union.
                    for (int i = 1; i < this.Listregion1.Count; i++)
                    {
                        unionregion1 = unionregion1.Union2(this.Listregion1[i]);
                    }
                    if (isdatumplane)
                    {
                        HTuple hv_ox1 = new HTuple();
                        HTuple hv_oy1 = new HTuple();
                        HTuple hv_ox2 = new HTuple();
                        HTuple hv_oy2 = new HTuple();
                        //求平面姿态
                        intputImage.MinMaxGray(roi, 0, out h_min, out h_max, out h_range);
                        // The row and column surfaces are scaled by xResolution and yResolution
                        // below, so together with the scaled heights they form an xyz map.
                        ImageSurface.GenImageSurfaceFirstOrder("real", 1, 0, 0, 0, 0,this.h_Width,this.h_height);
                        ImageSurface1.GenImageSurfaceFirstOrder("real", 0, 1, 0, 0, 0, this.h_Width,this.h_height );
                       
                        HImage tempImageX = ImageSurface.ScaleImage(xResolution, 0);
                        HImage tempImageY = ImageSurface1.ScaleImage(yResolution, 0);
                        HImage tempImageZ = gainImg.ScaleImage(zResolution, 0);
                        // Each pixel's scaled row, column and height become one 3D point.
                        h_ObjectModel3D.XyzToObjectModel3d(tempImageX, tempImageY, tempImageZ);
                        // Keeps the points of the whole image whose z lies inside the defect-free
                        // range; this cloud is later moved into the plane frame.
                        HObjectModel3D h_ObjectModel3D1 = h_ObjectModel3D.SelectPointsObjectModel3d("point_coord_z", h_min * zResolution, h_max * zResolution);

                        // Only points inside the ROI1 union take part in the plane fit.
                        HImage xReduceImage = tempImageX.ReduceDomain(unionregion1);
                        HImage yReduceImage = tempImageY.ReduceDomain(unionregion1);
                        HImage zReduceImage = tempImageZ.ReduceDomain(unionregion1);

                        HObjectModel3D h_ObjectModel3D2 = new HObjectModel3D();
                        h_ObjectModel3D2.XyzToObjectModel3d(xReduceImage, yReduceImage, zReduceImage);

                        //平面拟合
                        h_ObjectModel3D2 = h_ObjectModel3D2.FitPrimitivesObjectModel3d(
                            new HTuple("primitive_type").TupleConcat("fitting_algorithm"),
                            new HTuple("plane").TupleConcat("least_squares_tukey"));
                        //姿态参数
                        Pose_Plane = new HPose(h_ObjectModel3D2.GetObjectModel3dParams("primitive_pose"));
                        //模型参数
                        parameter = h_ObjectModel3D2.GetObjectModel3dParams("primitive_parameter");
                        //首先把计算出的平面的位姿参数取反以创建反向的坐标轴系统
                        Pose_Plane = Pose_Plane.PoseInvert();
                        //把原始的区域转成3D模型数据
                        h_ObjectModel3D = h_ObjectModel3D1.RigidTransObjectModel3d(Pose_Plane);
                        
                        #region 生成ROI1和ROI2
                        HImage tempimageX, tempimageY;
                        HImage temp= h_ObjectModel3D.ObjectModel3dToXyz(out tempimageX, out tempimageY, "from_xyz_map",
                            new HCamPar(), new HPose());
                        temp = temp.InvertImage();
                        double data1 = 0; double data2 = 0;
                        for (int i = 0; i < this.Listregion2.Count; i++)
                        {
                            
                            // countROIxy must run before valueheight because it sets h_Phi. The
                            // reported height is the negated mean of the two filtered plane
                            // distances; for example, -0.2 and -0.4 give 0.3. No standard
                            // deviations are collected in this path.
                            countROIxy(this.Listregion2[i], 30, out hv_ox1, out hv_ox2, out hv_oy1, out hv_oy2);
                            data1 = valueheight(hv_ox1, hv_oy1, parameter, tempImageX, tempImageY, tempImageZ);
                            data2 = valueheight(hv_ox2, hv_oy2, parameter, tempImageX, tempImageY, tempImageZ);
                            double tempdata = -(data1 + data2) / 2;
                            h_meanlist2.Add(tempdata);


                        }
                        //结果添加
                        this.h_mean2 = h_meanlist2.Average();
                        // Heights here are already measured from the ROI1 plane, so ROI1 counts as
                        // 0 and the step equals the ROI2 height.
                        this.h_mean1 = 0;
                        base.AddOutPutParam("平面拟合姿态", DataType.OPose.ToString(), Pose_Plane);
                        #endregion


                    }

                    else
                    {
                        // Without a datum plane, each height is the mean scaled value of a
                        // region's defect-free pixels, and ROI1 uses the union of all its
                        // reference regions.
                        HImage ImageGaoduScale = gainImg.ScaleImage(zResolution, 0);
                        //获取参考平面点云坐标
                        this.h_mean1 = ImageGaoduScale.Intensity(unionregion1, out h_deviation1);
                        for (int i = 0; i < this.Listregion2.Count; i++)
                        {
                            unionregion2 = unionregion2.Union2(this.Listregion2[i]);
                            h_mean2 = ImageGaoduScale.Intensity(this.Listregion2[i], out h_deviation2);
                            h_meanlist2.Add(h_mean2);
                            h_deviationlist2.Add(h_deviation2);
                        }
                        // The ROI2 height is the average over all ROI2 regions, as with a datum plane.
                        h_mean2 = h_meanlist2.Average();
                    }


                }
                // No reference link: only ROI2 is measured, and h_mean1 keeps its reset value of
                // 0, so the step equals the ROI2 average.
                if (this.Linkstring2 == null)
                {
                    HImage ImageGaoduScale = gainImg.ScaleImage(zResolution, 0);
                    for (int i = 0; i < this.Listregion2.Count; i++)
                    {
                        unionregion2 = unionregion2.Union2(this.Listregion2[i]);
                        h_mean2 = ImageGaoduScale.Intensity(this.Listregion2[i], out h_deviation2);
                        h_meanlist2.Add(h_mean2);
                        h_deviationlist2.Add(h_deviation2);
                    }
                    h_mean2 = h_meanlist2.Average();
                }
                // Form labels show three decimals; the published outputs keep full precision.
                if (UI_Heightmeasure.Instance.Visible)
                {
                    UI_Heightmeasure.Instance.ROI1Height.TextStr = h_mean1.ToString("0.000");
                    UI_Heightmeasure.Instance.ROI2Height.TextStr = h_mean2.ToString("0.000");
                    UI_Heightmeasure.Instance.ROIsubHeight.TextStr = (h_mean2 - h_mean1).ToString("0.000");
                }
                // Outputs are published by name for later modules; the step result is ROI2 minus
                // ROI1.
                base.AddOutPutParam("ROI1高度结果", DataType.Double.ToString(), this.h_mean1);
                base.AddOutPutParam("ROI2高度结果", DataType.Double.ToString(), this.h_mean2);
                base.AddOutPutParam("断差结果", DataType.Double.ToString(), this.h_mean2 - this.h_mean1);
                base.AddOutPutParam("ROI2高度数组", DataType.DoubleList.ToString(), h_meanlist2);
                base.AddOutPutParam("ROI2标准差数组", DataType.DoubleList.ToString(), h_deviationlist2);
                base.AddOutPutParam("模块运行状态", DataType.Bool.ToString(), true);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as a false run state rather than rethrown.
                Log.SaveError(ex);
                base.AddOutPutParam("模块运行状态", DataType.Bool.ToString(), false);
                return false;
            }
        }
        #endregion
        #endregion Serializable overrides
        #region ISerializable 成员
        /// <summary>
        /// Field initializers do not run during deserialization, which would leave the
        /// [NonSerialized] working fields null, so they are recreated here. unitCell, intputImage
        /// and the sender fields stay null and are refilled by Getdata.
        /// </summary>
        [OnDeserialized]
        internal void OnDeSerializingMethod(StreamingContext context)
        {
            Listregion1 = new List<HRegion>();
            Listregion2 = new List<HRegion>();
            unionregion1 = new HRegion();
            unionregion2 = new HRegion();
            h_deviationlist1 = new List<double>();
            h_deviationlist2 = new List<double>();
            h_meanlist1 = new List<double>();
            h_meanlist2 = new List<double>();
            h_deviation1 = 0;
            h_deviation2 = 0;
            h_mean1 = 0;
            h_mean2 = 0;
            h_ObjectModel3D = new HObjectModel3D();
            commonResult = new CommonResult();
            ResultsList = new List<CommonResult>();
            selectIndexVector = new List<long>();
            useIndexVector = new List<long>();
            ImageSurface = new HImage();
            ImageSurface1 = new HImage();
            Pose_Plane = new HPose();
            parameter = new HTuple();

        }


        #endregion
    }

}
