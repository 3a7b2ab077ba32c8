// Stand-in for the vision program's Halcon_Vision.HImageEX: an image with its metric scales.
using System;
using HalconDotNet;

namespace Halcon_Vision
{
    [Serializable]
    public class HImageEX : HImage
    {
        public double ScaleX = 1, ScaleY = 1, ScaleZ = 1;
        /// <summary>0 is a height image.</summary>
        public int Format;
    }
}
