/*
 * Cuts each round device's share out of one source picture, scaling it so the device diameter
 * spans imageWidth pixels, and writes it as tmp/<Mac>/<filename>.jpg. clipImage picks the path by
 * device count and splicing flag; the spliced path overlays per-device masks of the kind
 * GenerateTemplate builds from real positions, with alpha rings from BlurLevel1 and BlurLevel2
 * when IsBlur is set. Brightness values returned by a JpgBinTool are collected per Mac in a
 * concurrent dictionary, cleared by ResetBrightnessStats and read by GetMaxBrightness. All state
 * is static and shared, so masks only line up with frames cut at the same imageWidth.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Brush = System.Drawing.Brush;
using Pen = System.Drawing.Pen;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Forms.Application;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;
using System.Runtime.InteropServices;
using DRATARO.Entity;
using DRATARO.Connect;
using Size = System.Drawing.Size;


namespace DRATARO.Utils
{
    /// <summary>
    /// Every member is static. The msimg32 TransparentBlt import declared first copies a source
    /// device context onto a destination one while skipping source pixels that match the given
    /// colour; GenerateTemplate, ImageMerging, MakeTransparent and the experiments below combine
    /// layers with it.
    /// </summary>
    class DrawTool
    {
        //不知道干嘛的 反正要预函数
        [DllImport("msimg32.dll")]
        public static extern bool TransparentBlt(IntPtr hdc, int nXOriginDest, int nYOriginDest, int nWidthDest, int hHeightDest, IntPtr hdcSrc, int nXOriginSrc, int nYOriginSrc, int nWidthSrc, int nHeightSrc, uint crTransparent);

        /// <summary>
        /// CreateCompatibleDC and SelectObject give a GDI memory context that holds a bitmap's
        /// HBITMAP, so that bitmap can serve as the source of TransparentBlt.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);//选择物件到设备场景中
        /// <summary>
        /// Frees the HBITMAPs that BitmapToBitmapSource and ImageMerging get from GetHbitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int DeleteObject(IntPtr o);

        /// <summary>
        /// Read only by the five-argument ImageTemplateClip overload: true saves at JPEG quality
        /// 100, false at 80.
        /// </summary>
        public static bool isMaxQuality = false;
        /// <summary>
        /// Chooses the mask sources in GenerateTemplate1 and GenerateTemplate2: true builds them
        /// with BlurLevel1 and BlurLevel2, false loads the tier1.png and tier2.png resources.
        /// </summary>
        public static bool IsBlur = false;
        /// <summary>
        /// Ring width in pixels, truncated to int where used: as the loop count and alpha table key
        /// in BlurLevel1 and BlurLevel2, and, plus 4, as the pen width of the tier-1 rings in
        /// GenerateTemplate. A value that truncates to 0 makes the integer divisions in the blur
        /// builders throw DivideByZeroException.
        /// </summary>
        public static float R_Width = 30;
        /// <summary>
        /// Side length in pixels of every frame this class writes and of the BlurImage canvas; each
        /// scale factor is imageWidth divided by a device diameter.
        /// </summary>
        public static int imageWidth = 672;
        private static int imageWidth1 = 480;
        /// <summary>
        /// When true, the three cut methods that check it skip the elliptical clip, so the whole
        /// square frame receives the source image instead of just the circle and its margin.
        /// </summary>
        public static bool noClipping = false;
        /// <summary>
        /// Per-device brightness samples keyed by Mac; the concurrent dictionary makes concurrent
        /// callers end up sharing one accumulator per Mac.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BrightnessAccumulator> _brightnessStats =
            new ConcurrentDictionary<string, BrightnessAccumulator>();
        //图片最大最小值，修改会导致虚化异常


        public static int maxAlpha = 200;
        /// <summary>
        /// BlurLevel1 and BlurLevel2 overwrite both limits from R_Width at the start of each call,
        /// so values assigned here or from outside do not carry into a blur mask.
        /// </summary>
        public static int minAlpha = 5;



        /// <summary>
        /// Drops every device's accumulator; the next sample for a Mac starts a new one, and
        /// GetMaxBrightness reports 0 until then.
        /// </summary>
        public static void ResetBrightnessStats()
        {
            _brightnessStats.Clear();
        }

        /// <summary>
        /// A null or empty Mac is ignored. The first sample for a Mac creates its accumulator, and
        /// later samples go to the same one.
        /// </summary>
        public static void AddBrightnessSample(string mac, int brightness, int brightness1)
        {
            if (string.IsNullOrEmpty(mac)) return;
            var accumulator = _brightnessStats.GetOrAdd(mac, _ => new BrightnessAccumulator());
            accumulator.Add(brightness, brightness1);
        }

        /// <summary>
        /// Both outputs are 0 when mac is null or empty or when no sample was recorded for it since
        /// the last reset; otherwise they come from the accumulator's MaxBrightness and
        /// MaxBrightness1.
        /// </summary>
        public static void GetMaxBrightness(string mac, out int maxBrightness, out int maxBrightness1)
        {
            maxBrightness = 0;
            maxBrightness1 = 0;
            if (string.IsNullOrEmpty(mac)) return;
            if (_brightnessStats.TryGetValue(mac, out var accumulator))
            {
                maxBrightness = accumulator.MaxBrightness;
                maxBrightness1 = accumulator.MaxBrightness1;
            }
        }

        /// <summary>
        /// Chooses the cut path by device count: one device goes to ImageClip, which ignores
        /// isSplicing and templates; several with isSplicing false go to ImageClipNoSplicing, where
        /// the first device's crop is saved for all; several with isSplicing true go to
        /// ImageTemplateClip, which cuts each device separately and overlays its template. A null
        /// list throws here, outside any try block.
        /// </summary>
        public static bool clipImage(List<DeviceCircle> dList, string filePath, string fileName, int width, int height, bool isSplicing, Dictionary<string, Bitmap> templates, JpgBinTool binTool)
        {
            
            if (dList.Count == 1)
            {
                return ImageClip(dList[0], filePath, fileName, width, height, binTool);
            }
            else if (dList.Count > 1 && !isSplicing)
            {
                return ImageClipNoSplicing(dList, filePath, fileName, width, height, templates, binTool);
            }
            else if(dList.Count > 1)
            {
                return ImageTemplateClip(dList, filePath, fileName, width, height, templates, binTool);
            }
            // Reached only for an empty list, so no file is opened.
            return false;
        }


        /// <summary>
        /// Loads the source once and reuses one imageWidth-square canvas for all devices, clearing
        /// it to black before each. Any exception is written to the error log, shown in a message
        /// box and turned into false, and frames already written for earlier devices stay on disk.
        /// </summary>
        public static bool ImageTemplateClip(List<DeviceCircle> dcList, string filepath, string filename, int fileWidth, int fileHeight, Dictionary<string, Bitmap> templates, JpgBinTool binTool)
        {
            try
            {
                Bitmap image = new Bitmap(filepath);

                // The scale comes from the first device's diameter and is applied to every device.
                // The ellipse is 9 pixels larger than the canvas on every side, so the clip keeps
                // the whole inscribed circle plus a margin and only the corners fall outside it.
                GraphicsPath gp = new GraphicsPath();

                // 缩放系数
                double scale = imageWidth / dcList[0].RelativePosition.dia;




                // 椭圆绘制
                gp.AddEllipse(-9, -9, imageWidth + 18, imageWidth + 18);


                Bitmap temp = new Bitmap(imageWidth, imageWidth);
                Graphics tempGraphics = Graphics.FromImage(temp);
                tempGraphics.InterpolationMode = InterpolationMode.Low;
                tempGraphics.SmoothingMode = SmoothingMode.HighSpeed;
                tempGraphics.CompositingQuality = CompositingQuality.HighSpeed;
                if (!noClipping)
                {
                    tempGraphics.SetClip(gp);
                }

                foreach (var dc in dcList)
                {
                    CirclePosition position = dc.RelativePosition;
                    tempGraphics.Clear(Color.Black);

                    // Shifts the scaled source so the device's top-left lands at the canvas
                    // origin. Example: imageWidth 672 and diameter 336 give scale 2, so a device
                    // at x 100, y 50 draws the source at (-199, -99) with width and height shrunk
                    // by 2, which with the +1 offset insets the image by one pixel on each side.
                    tempGraphics.DrawImage(image, (float)(0 - scale * position.x + 1), (float)(0 - scale * position.y + 1), (fileWidth * (float)scale - 2), (fileHeight * (float)scale - 2));

                    // A device with no template entry, or with a null one as GenerateTemplate
                    // stores for tiers other than 1 and 2, is saved without a mask.
                    if (templates.ContainsKey(dc.Mac) && templates[dc.Mac] != null)
                    {
                        Bitmap template = templates[dc.Mac];
                        // The template is drawn 2 pixels beyond each canvas edge, 4 pixels larger
                        // than its own size, on top of the source crop.
                        tempGraphics.DrawImage(template, -2, -2, template.Width + 4, template.Height + 4);
                    }

                    // Without a JpgBinTool the frame is written by TurboLibjpeg at quality 70 and
                    // no brightness is recorded; with one, its first two returned values become a
                    // brightness sample for this Mac, and a null or shorter result records
                    // nothing. The path is relative to the current directory, under a folder named
                    // after the Mac.
                    if (binTool == null)
                    {
                        TurboLibjpeg.BitmapSaveToJpeg(temp, "tmp/" + dc.Mac + "/" + filename + ".jpg", 70);
                    }
                    else
                    {
                        var brightnessResult = binTool.bitmapSaveToJpg(temp, "tmp/" + dc.Mac + "/" + filename + ".jpg");
                        if (brightnessResult != null && brightnessResult.Length >= 2)
                        {
                            AddBrightnessSample(dc.Mac, brightnessResult[0], brightnessResult[1]);
                        }
                    }
                }

                gp.Dispose();
                tempGraphics.Dispose();
                temp.Dispose();
                image.Dispose();

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("取图" + ex.ToString());
                MessageBox.Show("错误: " + ex.ToString());
                return false;
            }


        }

        /// <summary>
        /// Renders one crop, at the first device's position and scale, and writes that identical
        /// frame to every device's folder at quality 80; the other devices' positions are not read.
        /// Errors are logged, shown and returned as false like the other cut methods.
        /// </summary>
        public static bool ImageClipNoSplicing(List<DeviceCircle> dcList, string filepath, string filename, int fileWidth, int fileHeight, Dictionary<string, Bitmap> templates, JpgBinTool binTool)
        {
            try
            {
                Bitmap image = new Bitmap(filepath);

                // Same scale rule and 9-pixel margin ellipse as the spliced path, but taken from
                // the first device only.
                GraphicsPath gp = new GraphicsPath();

                // 缩放系数
                double scale = imageWidth / dcList[0].RelativePosition.dia;




                // 椭圆绘制
                gp.AddEllipse(-9, -9, imageWidth + 18, imageWidth + 18);


                Bitmap temp = new Bitmap(imageWidth, imageWidth);
                Graphics tempGraphics = Graphics.FromImage(temp);

                tempGraphics.InterpolationMode = InterpolationMode.Low;
                tempGraphics.SmoothingMode = SmoothingMode.HighSpeed;
                tempGraphics.CompositingQuality = CompositingQuality.HighSpeed;
                if (!noClipping)
                {
                    tempGraphics.SetClip(gp);
                }

                DeviceCircle dc = dcList[0];

                CirclePosition position = dc.RelativePosition;


                tempGraphics.Clear(Color.Black);

                tempGraphics.DrawImage(image, (float)(0 - scale * position.x + 1), (float)(0 - scale * position.y + 1), (fileWidth * (float)scale - 2), (fileHeight * (float)scale - 2));

                // Each Mac gets the same bitmap, and with a JpgBinTool each gets its own
                // brightness sample from its own save.
                foreach ( DeviceCircle item in dcList)
                {
                    if (binTool == null)
                    {
                        TurboLibjpeg.BitmapSaveToJpeg(temp, "tmp/" + item.Mac + "/" + filename + ".jpg", 80);
                    }
                    else
                    {
                        var brightnessResult = binTool.bitmapSaveToJpg(temp, "tmp/" + item.Mac + "/" + filename + ".jpg");
                        if (brightnessResult != null && brightnessResult.Length >= 2)
                        {
                            AddBrightnessSample(item.Mac, brightnessResult[0], brightnessResult[1]);
                        }
                    }
                }

                    gp.Dispose();
                tempGraphics.Dispose();
                temp.Dispose();
                image.Dispose();

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("取图" + ex.ToString());

                MessageBox.Show("错误: " + ex.ToString());

                return false;
            }
        }








            /// <summary>
            /// Overload that overlays whole-picture masks instead of per-device templates. It
            /// returns false without any message when either tmp/temp1.png or tmp/temp2.png is
            /// missing under the startup folder, then reads those same files. Two composites of the
            /// source are built, one with each mask on top, and every device picks one by tier.
            /// </summary>
            public static bool ImageTemplateClip(List<DeviceCircle> dcList, string filepath, string filename, int fileWidth, int fileHeight)
        {
            try
            {
                if (!File.Exists(Application.StartupPath + "/tmp/temp1.png") || !File.Exists(Application.StartupPath + "/tmp/temp2.png"))
                    return false;

                // The source is opened twice, once per composite; each composite is drawn at
                // fileWidth by fileHeight with its mask stretched over the same area.
                Bitmap image = new Bitmap(filepath);

                // 缩放后的图片
                Bitmap zoomImage = new Bitmap(fileWidth, fileHeight);


                Graphics GraphicsSource = Graphics.FromImage(zoomImage);


                Bitmap ins1 = new Bitmap(Application.StartupPath + "/tmp/temp1.png");

                GraphicsSource.SmoothingMode = SmoothingMode.AntiAlias;

                // 绘制椭圆原图 注意不用贴边绘制
                GraphicsSource.DrawImage(image, 0, 0, fileWidth, fileHeight);
                GraphicsSource.DrawImage(ins1, 0, 0, fileWidth, fileHeight);
                ins1.Dispose();


                Bitmap image1 = new Bitmap(filepath);

                // 缩放后的图片
                Bitmap zoomImage1 = new Bitmap(fileWidth, fileHeight);


                Graphics GraphicsSource1 = Graphics.FromImage(zoomImage1);

                Bitmap ins = new Bitmap(Application.StartupPath + "/tmp/temp2.png");

                GraphicsSource1.SmoothingMode = SmoothingMode.AntiAlias;
                GraphicsSource1.DrawImage(image1, 0, 0, fileWidth, fileHeight);
                GraphicsSource1.DrawImage(ins, 0, 0, fileWidth, fileHeight);

                EncoderParameters CompInfo = new EncoderParameters(1);
                EncoderParameter CompEncod = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                CompInfo.Param[0] = CompEncod;
                ImageCodecInfo JPGEncoder = GetEncoderInfo("image/jpeg");

                foreach (var dc in dcList)
                {
                    GraphicsPath gp = new GraphicsPath();

                    CirclePosition position = dc.RelativePosition;
                    // Unlike the other paths, the scale is taken from each device's own diameter,
                    // and the ellipse margin is 2 pixels rather than 9; noClipping is not
                    // consulted here.
                    double scale = imageWidth / dc.RelativePosition.dia;

                    // 椭圆绘制
                    gp.AddEllipse(-2, -2, imageWidth + 4, imageWidth + 4);


                    Bitmap temp = new Bitmap(imageWidth, imageWidth);
                    Graphics tempGraphics = Graphics.FromImage(temp);
                    tempGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    tempGraphics.SmoothingMode = SmoothingMode.HighQuality;
                    tempGraphics.CompositingQuality = CompositingQuality.HighQuality;
                    tempGraphics.SetClip(gp);

                    // Tier 1 devices crop from the temp1 composite; every other tier crops from
                    // the temp2 composite.
                    if (dc.Tier == 1)
                    {
                        tempGraphics.DrawImage(zoomImage, (float)(0 - scale * position.x + 1), (float)(0 - scale * position.y + 1), (fileWidth * (float)scale - 2), (fileHeight * (float)scale - 2));
                    }
                    else
                    {
                        tempGraphics.DrawImage(zoomImage1, (float)(0 - scale * position.x + 1), (float)(0 - scale * position.y + 1), (fileWidth * (float)scale - 2), (fileHeight * (float)scale - 2));
                    }

                    gp.Dispose();
                    tempGraphics.Dispose();
                    // isMaxQuality decides between quality 100 and 80; no brightness is recorded
                    // on this path.
                    TurboLibjpeg.BitmapSaveToJpeg(temp, "tmp/" + dc.Mac + "/" + filename + ".jpg", isMaxQuality ? 100 : 80);
                    temp.Dispose();

                }
                GraphicsSource.Dispose();
                GraphicsSource1.Dispose();
                zoomImage.Dispose();
                zoomImage1.Dispose();
                image.Dispose();
                image1.Dispose();
                ins.Dispose();

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("取图" + ex.ToString());
                MessageBox.Show("错误: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Single-device path: the source is first redrawn onto a fileWidth by fileHeight bitmap,
        /// then scaled so the device diameter spans imageWidth and offset by the device position.
        /// Unlike the multi-device paths there is no one-pixel inset, and both canvases start
        /// transparent rather than black.
        /// </summary>
        public static bool ImageClip(DeviceCircle dc, string filepath, string filename, int fileWidth, int fileHeight, JpgBinTool binTool)
        {
            try
            {

                Bitmap image = new Bitmap(filepath);

                // 缩放后的图片
                Bitmap zoomImage = new Bitmap(fileWidth, fileHeight);

                Graphics GraphicsSource = Graphics.FromImage(zoomImage);
                GraphicsSource.Clear(Color.Transparent);
                GraphicsSource.SmoothingMode = SmoothingMode.None; 

                // 绘制椭圆原图 注意不用贴边绘制
                GraphicsSource.DrawImage(image, 0, 0, fileWidth, fileHeight);

                // Example: imageWidth 672 and diameter 224 give scale 3, so a device at x 10, y 20
                // draws the redrawn source at (-30, -60) at three times its size.
                double scale = imageWidth / dc.RelativePosition.dia;

                GraphicsPath gp = new GraphicsPath();

                gp.AddEllipse(-9, -9, imageWidth + 18, imageWidth + 18);


                Bitmap temp = new Bitmap(imageWidth, imageWidth);
                Graphics tempGraphics = Graphics.FromImage(temp);
                tempGraphics.Clear(Color.Transparent);
                tempGraphics.InterpolationMode = InterpolationMode.Low;
                tempGraphics.SmoothingMode = SmoothingMode.HighSpeed;
                tempGraphics.CompositingQuality = CompositingQuality.HighSpeed;
                if (!noClipping)
                {
                    tempGraphics.SetClip(gp);
                }

                tempGraphics.DrawImage(zoomImage, (float)(0 - scale * dc.RelativePosition.x), (float)(0 - scale * dc.RelativePosition.y), fileWidth * (float)scale, fileHeight * (float)scale);

                gp.Dispose();
                tempGraphics.Dispose();
                // Saving and brightness handling match the other paths, with TurboLibjpeg at
                // quality 80 when no JpgBinTool is given.
                if (binTool == null)
                {
                    TurboLibjpeg.BitmapSaveToJpeg(temp, "tmp/" + dc.Mac + "/" + filename + ".jpg", 80);
                }
                else
                {
                    var brightnessResult = binTool.bitmapSaveToJpg(temp, "tmp/" + dc.Mac + "/" + filename + ".jpg");
                    if (brightnessResult != null && brightnessResult.Length >= 2)
                    {
                        AddBrightnessSample(dc.Mac, brightnessResult[0], brightnessResult[1]);
                    }
                }
                temp.Dispose();
                GraphicsSource.Dispose();
                zoomImage.Dispose();
                image.Dispose();

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("取图"+ex.ToString());

                MessageBox.Show("错误: " + ex.ToString() );

                return false;
            }

        }


        /// <summary>
        /// Returns a new width by height bitmap holding the part of image that starts at (x, y),
        /// visible only inside the inscribed ellipse and transparent elsewhere; the caller owns the
        /// result. GenerateTemplate uses it to cut each device's circle out of a tier layer.
        /// </summary>
        public static Bitmap ClipImage( int x, int y, int width, int height, Bitmap image)
        {

            Bitmap temp = new Bitmap(width, height);
            Graphics tempGraphics = Graphics.FromImage(temp);
            tempGraphics.SmoothingMode = SmoothingMode.AntiAlias;

            tempGraphics.Clear(Color.FromArgb(0, 0, 0, 0));
            GraphicsPath gp = new GraphicsPath();
            gp.AddEllipse(0, 0, width, height);

            tempGraphics.SetClip(gp);
            tempGraphics.DrawImage(image, -x, -y, image.Width, image.Height);
            tempGraphics.Dispose();
            
            return temp;
        }


        /// <summary>
        /// Builds one mask per Mac in the pixel space the cut methods use. Real positions are
        /// shifted so the group's bounding box starts at 0,0 and scaled by imageWidth over the
        /// first device's real diameter, so that device's circle becomes exactly imageWidth wide. A
        /// null or empty list gives an empty dictionary, a repeated Mac makes Dictionary.Add throw
        /// ArgumentException, and a tier other than 1 or 2 is stored with a null mask.
        /// </summary>
        public static Dictionary<string, Bitmap> GenerateTemplate(List<DeviceCircle> devices)
        {
            Dictionary<string, Bitmap> templates = new Dictionary<string, Bitmap>();

            if (devices == null || devices.Count < 1)
            {
                return templates;
            }
            CirclePosition cp = devices[0].RealPosition;

            // Bounding box of all circles, seeded with the first one; the loop visits that one
            // again, which does not change the result.
            double minX = cp.x, minY = cp.y, maxX = cp.x + cp.dia, maxY = cp.y + cp.dia;
            foreach (var item in devices)
            {
                CirclePosition position = item.RealPosition;
                minX = Math.Min(minX, position.x);
                minY = Math.Min(minY, position.y);
                maxX = Math.Max(maxX, position.x + position.dia);
                maxY = Math.Max(maxY, position.y + position.dia);
            }




            



            // Example: two devices of diameter 100 at x 0 and x 100 with imageWidth 672 give a 200
            // by 100 box, scale 6.72, a 1344 by 672 canvas, and the second device at relative x
            // 672.
            double width = maxX - minX, height = maxY - minY;

            double scale = imageWidth / cp.dia;


            List<DeviceCircle> newDevices = new List<DeviceCircle>();
            foreach (var item in devices)
            {
                CirclePosition position = item.RealPosition;


                double relativeX = (position.x - minX) * scale;
                double relativeY = (position.y - minY) * scale;
                double relativeDia = position.dia * scale;

                CirclePosition cp1 = new CirclePosition(relativeX , relativeY , relativeDia );
                // From here on the code reads RealPosition of these new devices as coordinates on
                // the scaled canvas.
                DeviceCircle dc = new DeviceCircle(item.Mac , cp1,item.RealPosition ,item.Tier);

                newDevices.Add(dc);
            }
            // Canvas size is truncated to int when passed on, so fractional pixels at the right
            // and bottom are dropped.
            width = width*scale;
            height = height*scale;




            // The combined mask from GenerateTemplate feeds GenerateTemplate1 and
            // GenerateTemplate2; all three layers are disposed once every device's circle has been
            // cut out, while the per-device bitmaps belong to the caller.
            Bitmap template = GenerateTemplate(newDevices, (int)width, (int)height);
            Bitmap template1 = GenerateTemplate1(newDevices, (int)width, (int)height, template);
            Bitmap template2 = GenerateTemplate2(newDevices, (int)width, (int)height, template);

 

            foreach (var item in newDevices)
            {
                CirclePosition position = item.RealPosition;
                Bitmap dest = null;
                // Positions are cast to int, so a circle at x 671.9 is cut from x 671.
                if (item.Tier == 1)
                {
                    dest = ClipImage((int)position.x, (int)position.y, (int)position.dia, (int)position.dia, template1);
                }
                else if (item.Tier == 2)
                {
                    dest = ClipImage((int)position.x, (int)position.y, (int)position.dia, (int)position.dia, template2);
                }

                templates.Add(item.Mac, dest);


            }
            template.Dispose();
            template1.Dispose();
            template2.Dispose();
            return templates;
        }





        //生成虚化图片
        public static void GenerateBlur1()
        {
            // Writes a tinted copy of the tier1 resource to tmp/tier1.png: the darkening rings
            // from DrawCircleRingGram1 are drawn onto the loaded bitmap, then a black fill at
            // alpha 40 dims the whole inscribed ellipse. DrawCircleRingGram1 returns the bitmap it
            // was given, so T1 still refers to the loaded image.
            var T1 = BitMapTool.UriToBitmap(new Uri(@"pack://application:,,,/VelraZo;component/Resources/tier1.png"));
            T1 = DrawCircleRingGram1(T1, 0, 0, T1.Width, T1.Height, (int)R_Width);
            Graphics grapT1 = Graphics.FromImage(T1);

            grapT1.SmoothingMode = SmoothingMode.HighQuality;

            Brush brushT1 = new SolidBrush(Color.FromArgb(40,0 ,0 ,0));
            grapT1.FillEllipse(brushT1, 0, 0, T1.Width, T1.Height);
            T1.Save("tmp/tier1.png", ImageFormat.Png);


            grapT1.Dispose();
            T1.Dispose();
        }

        public static void GenerateBlur2()
        {
            // Same as above for tier2, using the fading rings from DrawCircleRingGram2 and saving
            // to tmp/tier2.png.
            var T2 = BitMapTool.UriToBitmap(new Uri(@"pack://application:,,,/VelraZo;component/Resources/tier2.png"));
            T2 = DrawCircleRingGram2(T2, 0, 0, T2.Width, T2.Height, (int)R_Width);
            Graphics grapT1 = Graphics.FromImage(T2);

            grapT1.SmoothingMode = SmoothingMode.HighQuality;

            Brush brushT1 = new SolidBrush(Color.FromArgb(40,0 ,0 ,0));
            grapT1.FillEllipse(brushT1, 0, 0, T2.Width, T2.Height);
            T2.Save("tmp/tier2.png", ImageFormat.Png);
            grapT1.Dispose();
            T2.Dispose();
        }

        /// <summary>
        /// Returns a transparent canvas of the given size with the tier-1 image scaled into every
        /// Tier 1 device's circle and the GenerateTemplate mask drawn on top. With IsBlur off,
        /// every opaque black pixel is then keyed out with MakeTransparent; with IsBlur on,
        /// TransparentBlack clears every fully opaque pixel whatever its colour, and partly
        /// transparent pixels, such as blur pixels under transparent parts of the mask, keep their
        /// alpha.
        /// </summary>
        public static Bitmap GenerateTemplate1(List<DeviceCircle> dcList, int width, int height, Bitmap template)
        {
            Bitmap tier1=null;

            if (IsBlur)
            {
                tier1 = BlurLevel1();
            }
            else
            {


                tier1 = BitMapTool.UriToBitmap(new Uri(@"pack://application:,,,/VelraZo;component/Resources/tier1.png"));
            }

            //黑色图层
            Bitmap blackImg = new Bitmap(width, height);
            Graphics graphicImg = Graphics.FromImage(blackImg);
            graphicImg.Clear(Color.FromArgb(0, 0, 0, 0));

            foreach (var dc in dcList)
            {
                if (dc.Tier == 1)
                {
                    graphicImg.DrawImage(tier1, (float)dc.RealPosition.x, (float)dc.RealPosition.y, (float)dc.RealPosition.dia , (float)dc.RealPosition.dia);
                }
            }

            if (!IsBlur)
            {
                Brush brush = new SolidBrush(Color.Transparent);
                graphicImg.FillRectangle(brush, 0, 0, width, height);
                graphicImg.DrawImage(template, 0, 0, width, height);
                blackImg.MakeTransparent(Color.Black);
            }
            else
            {
                graphicImg.DrawImage(template, 0, 0, width, height);
                TransparentBlack(blackImg);
            }


            graphicImg.Dispose();
            tier1.Dispose();
            
            return blackImg;
        }

        /// <summary>
        /// Builds the tier-2 layer without combining it with the GenerateTemplate mask. With IsBlur
        /// off the tier2 resource becomes a black silhouette of itself through ClearToBlack; with
        /// it on, BlurLevel2 supplies a black ring-and-disc alpha mask. The image is then scaled
        /// into the device circles selected by the loop below.
        /// </summary>
        public static Bitmap GenerateTemplate2(List<DeviceCircle> dcList, int width, int height, Bitmap template)
        {
            Bitmap tier2 = null;
            if (IsBlur)
            {
                tier2 = BlurLevel2();
            }
            else
            {
                tier2 = BitMapTool.UriToBitmap(new Uri(@"pack://application:,,,/VelraZo;component/Resources/tier2.png"));
                ClearToBlack(tier2);
            }

            //黑色图层
            Bitmap blackImg = new Bitmap(width, height);
            Graphics graphicImg = Graphics.FromImage(blackImg);
            graphicImg.Clear(Color.FromArgb(0, 0, 0, 0));

            foreach (var dc in dcList)
            {
                if (dc.Tier == 2)
                {
                    graphicImg.DrawImage(tier2, (float)dc.RealPosition.x, (float)dc.RealPosition.y, (float)dc.RealPosition.dia , (float)dc.RealPosition.dia);
                }
            }

  
            graphicImg.Dispose();
            tier2.Dispose();

            return blackImg;
        }


        /// <summary>
        /// Combines the two tiers into one mask of the given size: tier 1 devices get a white ring
        /// on the first black canvas, tier 2 devices a white filled disc on the second, each circle
        /// grown by 2 pixels on every side. TransparentBlt then copies the second canvas onto the
        /// first while skipping its white pixels, so everything outside the tier-2 discs is painted
        /// black, and MakeTransparent finally turns the remaining white transparent.
        /// </summary>
        public static Bitmap GenerateTemplate(List<DeviceCircle> dcList, int width, int height)
        {
            //黑屏幕 T1
            Bitmap blackImage = new Bitmap(width, height);

            //黑屏幕 T2
            Bitmap blackImage2 = new Bitmap(width, height);

            //画布 T1
            Graphics blackGraphics = Graphics.FromImage(blackImage);
            blackGraphics.Clear(System.Drawing.Color.Black);

            //画布 T2
            Graphics blackGraphics2 = Graphics.FromImage(blackImage2);
            blackGraphics2.Clear(System.Drawing.Color.Black);


            //绘制T1空心 
            foreach (var dc in dcList)
            {
                if (dc.Tier == 1)
                {
                    // The ring pen is R_Width + 4 wide and DrawCircleRing insets the path by half
                    // of it, so the stroke's outer edge sits on the enlarged circle. Example:
                    // R_Width 30 and diameter 672 give a 34-pixel band running inward from the rim
                    // of a 676-pixel circle.
                    blackImage = DrawCircleRing(blackImage, (float)dc.RealPosition.x - 2, (float)dc.RealPosition.y - 2, (float)dc.RealPosition.dia + 4, (float)dc.RealPosition.dia + 4, R_Width + 4, Color.White, SmoothingMode.Default);

                }
                else if (dc.Tier == 2)
                {
                    blackImage2 = DrawCircle(blackImage2, (float)dc.RealPosition.x - 2, (float)dc.RealPosition.y - 2, (float)dc.RealPosition.dia + 4, (float)dc.RealPosition.dia + 4, Color.White, SmoothingMode.Default);
                }
            }

            // ImageMerging copies the second canvas onto the first, skipping its white pixels, and
            // releases its GDI objects before MakeTransparent works on blackImage.
            ImageMerging(blackImage, blackImage2);

            // Pure white pixels become fully transparent; black stays opaque.
            blackImage.MakeTransparent(Color.White);

            blackGraphics.Dispose();
            blackGraphics2.Dispose();
            blackImage2.Dispose();

            return blackImage;

        }


        /// <summary>
        /// Copies b2 onto b1 with TransparentBlt, stretching b2 to b1's size and skipping b2's pure
        /// white pixels; b1 itself is modified and returned.
        /// </summary>
        public static Bitmap ImageMerging(Bitmap b1, Bitmap b2)
        {
            PictureBox pictureBox = new PictureBox();
            Graphics g1 = pictureBox.CreateGraphics();
            //获取指向绘图表面的句柄
            IntPtr destinationDc = CreateCompatibleDC(g1.GetHdc());

            IntPtr hBitmap = b2.GetHbitmap();
            SelectObject(destinationDc, hBitmap);

            Graphics graphics2 = Graphics.FromHdc(destinationDc);

            Graphics graphics1 = Graphics.FromImage(b1);
            //获取图形表面句柄
            IntPtr ptrDc2 = graphics2.GetHdc();
            IntPtr ptrDc1 = graphics1.GetHdc();
            //源（图形表面）传输到目的（指向绘图表面的句柄）
            TransparentBlt(ptrDc1, 0, 0, b1.Width, b1.Height, ptrDc2, 0, 0, b2.Width, b2.Height, ParseRGB(System.Drawing.Color.White));
            graphics2.ReleaseHdc(ptrDc2);
            graphics1.ReleaseHdc(ptrDc1);
            graphics2.Dispose();
            graphics1.Dispose();
            ScreenUtil.DeleteDC(destinationDc);
            DeleteObject(hBitmap);
            g1.ReleaseHdc();
            g1.Dispose();
            pictureBox.Dispose();
            return b1;
        }


        /// <summary>
        /// Darkens the rim of bitmap in place with 30 one-pixel black ellipses, each one pixel
        /// further in. Alpha for ring i is 255 - 0.28333 i² - 80, floored at 0: i 0 gives 175, i 10
        /// gives 146, i 24 gives 11, and rings 25 to 29 are fully transparent, so the shade is
        /// strongest at the edge and gone about 25 pixels in. The ring count stays 30 whatever
        /// rWidth is, but rWidth 0 still throws in the division at the top.
        /// </summary>
        public static Bitmap DrawCircleRingGram1(Bitmap bitmap, float originX, float originY, float width, float height, int rWidth)
        {
            Graphics g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;


            int k = 255 / rWidth;

            for (int i = 0; i < 30; i++)
            {
                double t = -0.2833333333333333 * i * i + 255;
                if(t -80 < 0)
                {
                    t = 0;
                }
                else
                {
                    t = t - 80;
                }
                
                Pen pen = new Pen(Color.FromArgb((int)t, 0, 0, 0));

                g.DrawEllipse(pen, originX + i, originY + i, width - 2*i, height - 2*i);

            }
            g.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Shades bitmap in place with 30 inward-stepping black ellipse outlines whose alpha is 240
        /// - 0.26667 (i - 30)², truncated: about 0 at the outer edge, about 180 at ring 15 and 240
        /// at ring 29, so it fades in from the rim, the opposite of DrawCircleRingGram1. As there,
        /// rWidth only has to be nonzero.
        /// </summary>
        public static Bitmap DrawCircleRingGram2(Bitmap bitmap, float originX, float originY, float width, float height, int rWidth)
        {
            Graphics g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;


            int k = 255 / rWidth;

            for (int i = 0; i < 30; i++)
            {
                double t =  0.26666666666666666 * (i - 30) * (i - 30);
                Pen pen = new Pen(Color.FromArgb(240 - (int)t, 0, 0, 0));

                g.DrawEllipse(pen, originX + i, originY + i, width - 2 * i, height - 2 * i);

            }
            g.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Builds the tier-1 blur mask: an imageWidth-square black image whose alpha is set only on
        /// a band R_Width pixels wide along the inscribed circle, fading quadratically from
        /// maxAlpha at the outer edge to about minAlpha at the inner edge. Each collected point
        /// carries a row-major pixel index in X and an alpha in Y for BlurImage to write.
        /// </summary>
        public static Bitmap BlurLevel1()
        {
            List<Point> points = new List<Point>();
            int range = (int)R_Width;
            int widthRadius = imageWidth / 2 - 1;
            int heightRadius = widthRadius ;
            // Alpha limits per ring width: 30 and 40 use 200 down to 10, 20 uses 210 down to 10,
            // and any other width uses 220 down to 30.
            switch ((int)R_Width)
            {
                case 30: maxAlpha = 200; minAlpha = 10; break;
                case 20: maxAlpha = 210; minAlpha = 10; break;
                case 40: maxAlpha = 200; minAlpha = 10; break;
                default:
                    maxAlpha = 220; minAlpha = 30; break; 
            }


            // Integer division, so a zero range throws before anything is drawn.
            int k = 180 / range;
            for (int loop = 0; loop < range; loop++)
            {

                //(220 -30 ) * (重径 - max ) * ( 重径 - max )
                double rate = (maxAlpha - minAlpha) * (loop - range) * (loop - range) ;
                // Example for R_Width 30 (200 to 10): loop 0 gives 190·900/900 + 10 = 200, loop 15
                // gives 190·225/900 + 10 = 57.5, stored as 57, and loop 29 gives about 10.2,
                // stored as 10.
                rate = rate / (range * range) + minAlpha;
                
                // width1 is this step's radius, one pixel less per loop. Both inner loops walk the
                // band within radius/√2 of the centre, plus one, where one pixel per step gives a
                // connected arc: the first loop takes each column in the band and marks the top
                // and bottom of the circle there, the second takes each row and marks its left and
                // right ends. Example: imageWidth 672 gives radius 335, and loop 0 walks 98 to
                // 571.
                int width1 = widthRadius  - loop;
                int height1 = heightRadius  - (int)(Math.Sqrt(2.0 * width1 * width1) / 2);
                int height2 = heightRadius  + (int)(Math.Sqrt(2.0 * width1 * width1) / 2);
                for (int i = height1 - 1; i < height2 + 1; i++)
                {
                    int icc = Math.Abs(heightRadius  - i);

                    int iarea = (int)(Math.Sqrt(width1 * width1 - icc * icc));
                    int left = widthRadius  - iarea;
                    // Clamping keeps left at least 1, so left - 1 never reaches a negative row; on
                    // the high side, an index past the end of the image is dropped by the length
                    // check in BlurImage.
                    left = left <= 0 ? 1 : left;
                    int right = widthRadius  + iarea;
                    right = right >= imageWidth  ? imageWidth  - 1 : right;


                    // An index is row times imageWidth plus column, so num1 and num2 are the top
                    // and bottom points of the circle in column i, and num3 to num10 add the four
                    // neighbours of each, thickening every point into a plus shape.
                    int num1 = left * imageWidth  + i;
                    int num2 = right * imageWidth  + i;

                    int num3 = (left - 1) * imageWidth  + i;
                    int num4 = (left + 1) * imageWidth  + i;
                    int num5 = left * imageWidth  + i + 1;
                    int num6 = left * imageWidth  + i - 1;

                    int num7 = (right - 1) * imageWidth  + i;
                    int num8 = (right + 1) * imageWidth  + i;
                    int num9 = right * imageWidth  + i + 1;
                    int num10 = right * imageWidth  + i - 1;


                    points.Add(new Point(num1, (int)rate));
                    points.Add(new Point(num2, (int)rate));
                    points.Add(new Point(num3, (int)rate));
                    points.Add(new Point(num4, (int)rate));
                    points.Add(new Point(num5, (int)rate));
                    points.Add(new Point(num6, (int)rate));
                    points.Add(new Point(num7, (int)rate));
                    points.Add(new Point(num8, (int)rate));
                    points.Add(new Point(num9, (int)rate));
                    points.Add(new Point(num10, (int)rate));
                }

                for (int i = height1 - 1; i < height2 + 1; i++)
                {

                    int icc = Math.Abs(heightRadius  - i);

                    int iarea = (int)(Math.Sqrt(width1 * width1 - icc * icc));
                    int bottom = heightRadius  - iarea;
                    bottom = bottom <= 0 ? 1 : bottom;
                    int top = heightRadius  + iarea;
                    top = top >= imageWidth  ? imageWidth  - 1 : top;

                    // Here the row is i, and bottom and top are column numbers at the circle's
                    // left and right ends in that row, again with four neighbours each.
                    int num1 = i * imageWidth + bottom;
                    int num2 = i * imageWidth + top;


                    int num3 = (i - 1) * imageWidth + bottom;
                    int num4 = (i + 1) * imageWidth + bottom;
                    int num5 = i * imageWidth + bottom + 1;
                    int num6 = i * imageWidth + bottom - 1;

                    int num7 = (i - 1) * imageWidth + top;
                    int num8 = (i + 1) * imageWidth + top;
                    int num9 = i * imageWidth + top + 1;
                    int num10 = i * imageWidth + top - 1;


                    points.Add(new Point(num1, (int)rate));
                    points.Add(new Point(num2, (int)rate));

                    points.Add(new Point(num3, (int)rate));
                    points.Add(new Point(num4, (int)rate));
                    points.Add(new Point(num5, (int)rate));
                    points.Add(new Point(num6, (int)rate));

                    points.Add(new Point(num7, (int)rate));
                    points.Add(new Point(num8, (int)rate));
                    points.Add(new Point(num9, (int)rate));
                    points.Add(new Point(num10, (int)rate));
                }
            }
            // Points are written in list order, so where two steps mark the same pixel the later,
            // inner step's alpha wins.
            return BlurImage(points.ToArray());
        }

        /// <summary>
        /// Builds the tier-2 blur mask: the same band of rings as BlurLevel1, but with alpha rising
        /// linearly inward from minAlpha at the rim, followed by an opaque black disc over
        /// everything inside the band.
        /// </summary>
        public static Bitmap BlurLevel2()
        {
            List<Point> points = new List<Point>();
            int range = (int)R_Width;
            int widthRadius = imageWidth / 2 - 1;
            int heightRadius = widthRadius;
            switch ((int)R_Width)
            {
                case 30: maxAlpha = 200; minAlpha = 10; break;
                case 20: maxAlpha = 210; minAlpha = 10; break;
                case 40: maxAlpha = 200; minAlpha = 10; break;
                default:
                    maxAlpha = 220; minAlpha = 30; break; 
            }


            // (maxAlpha - minAlpha) / range is integer division before the result becomes a
            // double, so for R_Width 30 the step is 190 / 30 = 6, giving alpha 10 at loop 0 and
            // 184 at loop 29; range 0 throws here.
            double mmm = (maxAlpha- minAlpha )/ range;
            for (int loop = 0; loop < range; loop++)
            {

                int rate = (int)(mmm * (loop)) + minAlpha;

                int width1 = widthRadius - loop;
                int height1 = heightRadius - (int)(Math.Sqrt(2.0 * width1 * width1) / 2);
                int height2 = heightRadius + (int)(Math.Sqrt(2.0 * width1 * width1) / 2);
                for (int i = height1 - 1; i < height2 + 1; i++)
                {
                    int icc = Math.Abs(heightRadius - i);

                    int iarea = (int)(Math.Sqrt(width1 * width1 - icc * icc));
                    int left = widthRadius - iarea;
                    left = left <= 0 ? 1 : left;
                    int right = widthRadius + iarea;
                    right = right >= imageWidth ? imageWidth - 1 : right;


                    int num1 = left * imageWidth + i;
                    int num2 = right * imageWidth + i;

                    int num3 = (left - 1) * imageWidth + i;
                    int num4 = (left + 1) * imageWidth + i;
                    int num5 = left * imageWidth + i + 1;
                    int num6 = left * imageWidth + i - 1;

                    int num7 = (right - 1) * imageWidth + i;
                    int num8 = (right + 1) * imageWidth + i;
                    int num9 = right * imageWidth + i + 1;
                    int num10 = right * imageWidth + i - 1;


                    points.Add(new Point(num1, rate));
                    points.Add(new Point(num2, rate));
                    points.Add(new Point(num3, rate));
                    points.Add(new Point(num4, rate));
                    points.Add(new Point(num5, rate));
                    points.Add(new Point(num6, rate));
                    points.Add(new Point(num7, rate));
                    points.Add(new Point(num8, rate));
                    points.Add(new Point(num9, rate));
                    points.Add(new Point(num10, rate));
                }

                for (int i = height1 - 1; i < height2 + 1; i++)
                {
                    int icc = Math.Abs(heightRadius - i);
                    int iarea = (int)(Math.Sqrt(width1 * width1 - icc * icc));
                    int bottom = heightRadius - iarea;
                    bottom = bottom <= 0 ? 1 : bottom;
                    int top = heightRadius + iarea;
                    top = top >= imageWidth ? imageWidth - 1 : top;

                    int num1 = i * imageWidth + bottom;
                    int num2 = i * imageWidth + top;


                    int num3 = (i - 1) * imageWidth + bottom;
                    int num4 = (i + 1) * imageWidth + bottom;
                    int num5 = i * imageWidth + bottom + 1;
                    int num6 = i * imageWidth + bottom - 1;

                    int num7 = (i - 1) * imageWidth + top;
                    int num8 = (i + 1) * imageWidth + top;
                    int num9 = i * imageWidth + top + 1;
                    int num10 = i * imageWidth + top - 1;


                    points.Add(new Point(num1, rate));
                    points.Add(new Point(num2, rate));

                    points.Add(new Point(num3, rate));
                    points.Add(new Point(num4, rate));
                    points.Add(new Point(num5, rate));
                    points.Add(new Point(num6, rate));

                    points.Add(new Point(num7, rate));
                    points.Add(new Point(num8, rate));
                    points.Add(new Point(num9, rate));
                    points.Add(new Point(num10, rate));
                }
            }
            var img =  BlurImage(points.ToArray());
            Graphics graphics =  Graphics.FromImage(img);
            Brush blackImage = new SolidBrush(Color.FromArgb(255 , 0 , 0 , 0));
            // The opaque disc reaches the band's innermost ring, so the whole interior of the
            // frame is black. Example: imageWidth 672 and R_Width 30 place a 614-pixel disc at
            // (29, 29).
            graphics.FillEllipse(blackImage, range-1, range - 1, imageWidth  - 2 * range +2 , imageWidth - 2 * range +2 );
            graphics.Dispose();


            return img;
        }

        /// <summary>
        /// Creates a transparent imageWidth-square bitmap and writes each point's Y as the alpha
        /// byte of pixel X, leaving red, green and blue at 0, so the result is black with varying
        /// transparency. X assumes rows of exactly imageWidth pixels at 4 bytes each, as in the
        /// default 32-bit ARGB bitmap. Indices at or past the end are skipped, Y is cast to byte so
        /// values above 255 wrap, and a later point overwrites an earlier one on the same pixel.
        /// </summary>
        public static unsafe Bitmap BlurImage(Point[] points)
        {
            Bitmap bitMap = new Bitmap(imageWidth, imageWidth);
            Graphics g = Graphics.FromImage(bitMap);
            g.Clear(Color.Transparent);
            g.Dispose();
            int width = bitMap.Width;
            int height = bitMap.Height;
            int maxLength = width * height * 4;
            PixelFormat pixelFormat = bitMap.PixelFormat;
            BitmapData bitData = bitMap.LockBits(new System.Drawing.Rectangle(new Point(0, 0), new Size(width, height)), ImageLockMode.ReadWrite, pixelFormat);
            var scan0 = (byte*)bitData.Scan0;




            //已计算总长
            foreach (Point p in points)
            {
                if (p.X * 4 + 3 < maxLength)
                    scan0[p.X * 4 + 3] = (byte)p.Y;
            }

            bitMap.UnlockBits(bitData);
            return bitMap;
        }

        /// <summary>
        /// Sets alpha to 0 for every fully opaque pixel, whatever its colour, and leaves all other
        /// pixels unchanged. It walks width × height × 4 bytes as one block, so it expects 4 bytes
        /// per pixel with byte 3 as alpha and no row padding, as in the 32-bit ARGB bitmaps
        /// GenerateTemplate1 passes in.
        /// </summary>
        public static unsafe void TransparentBlack(Bitmap bitmap)
        {

            int width = bitmap.Width;
            int height = bitmap.Height;
            PixelFormat pixelFormat = bitmap.PixelFormat;
            BitmapData bitData = bitmap.LockBits(new System.Drawing.Rectangle(new Point(0, 0), new Size(width, height)), ImageLockMode.ReadWrite, pixelFormat);
            var scan0 = (byte*)bitData.Scan0;
            for (int i = 0; i < width * height * 4; i++)
            {
                if (i % 4 == 3)
                {
                    if (scan0[i] == 255)
                        scan0[i] = 0;
                }
            }

            bitmap.UnlockBits(bitData);

        }

        /// <summary>
        /// Draws a ring of pen width rWidth inside the given box on bitmap and returns the same
        /// bitmap. A pen is centred on its path, so the path is inset by half the width: box 0, 0,
        /// 100 with rWidth 34 draws the ellipse at 17 with size 66, and the stroke covers radii 16
        /// to 50 from the centre.
        /// </summary>
        public static Bitmap DrawCircleRing(Bitmap bitmap, float originX, float originY, float width, float height, float rWidth, Color color, SmoothingMode mode)
        {


            Graphics g = Graphics.FromImage(bitmap);
            g.SmoothingMode = mode;


            Pen pen = new Pen(color, rWidth);
            g.DrawEllipse(pen, originX + rWidth / 2, originY + rWidth / 2, width - rWidth, height - rWidth);

            g.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Fills the ellipse in the given box with color and returns the same bitmap; the fill is
        /// one pixel smaller than the box in each direction.
        /// </summary>
        public static Bitmap DrawCircle(Bitmap bitmap, float originX, float originY, float width, float height, Color color, SmoothingMode mode)
        {

            Graphics g = Graphics.FromImage(bitmap);
            Brush blackImage = new SolidBrush(color);
            g.SmoothingMode = mode;
            g.FillEllipse(blackImage, originX, originY, width - 1, height - 1);

            g.Dispose();
            return bitmap;
        }

        /// <summary>
        /// 生成点虚线圈图片
        /// </summary>
        public static BitmapSource DrawDottedCircle(int R)
        {
            // R is the side of the square image, so the circle is R - 2 across with a one-pixel
            // border. A solid black outline is drawn first and white 4-on, 4-off dashes over it,
            // giving a black and white dashed ring on a transparent background that is returned as
            // a WPF BitmapSource.
            Bitmap image = new Bitmap(R, R);
            Graphics g = Graphics.FromImage(image);
            g.SmoothingMode = SmoothingMode.AntiAlias;//设置平滑模式
            Pen pen = new Pen(System.Drawing.Color.Black, 1);
            g.DrawEllipse(pen, 1, 1, R - 2, R - 2);
            Pen penDash = new Pen(System.Drawing.Color.White, 1);
            penDash.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            penDash.DashPattern = new float[] { 4F, 4F };
            g.DrawEllipse(penDash, 1, 1, R - 2, R - 2);
            g.Dispose();


            return BitmapToBitmapSource(image);

        }
        /// <summary>
        /// Writes an orange line pattern on black to testimg/test.jpg under the current directory,
        /// a folder that must already exist: one 45-degree rectangle per interval step with a
        /// corner on each side (step 0 is the main diagonal), the anti-diagonal, and a grid every
        /// interval / 2 pixels. Example: width 600 and interval 100 give six rectangles and 13 grid
        /// lines each way, at 0, 50, ..., 600. interval 0 throws DivideByZeroException.
        /// </summary>
        public static void DrawTestPic1(int width, int interval)
        {
            Bitmap image = new Bitmap(width, width);
            Graphics g = Graphics.FromImage(image);
            g.Clear(System.Drawing.Color.Black);
            g.SmoothingMode = SmoothingMode.AntiAlias;//设置平滑模式
                                                      //创建一个绘图笔，第一个参数是颜色，第二个参数是线宽
            Pen p = new Pen(new SolidBrush(Color.FromArgb(233, 148, 57)), 10);

            for (int i = 0; i < width / interval; i++)
            {
                Point[] points = { new Point(0, interval * i), new Point(interval * i, 0), new Point(width, width - interval * i), new Point(width - interval * i, width), new Point(0, interval * i) };
                g.DrawLines(p, points);
            }
            g.DrawLine(p, new PointF(0, width), new PointF(width, 0));
            for (int i = 0; i < (width / interval) * 2 + 1; i++)
            {
                g.DrawLine(p, new PointF(0, (interval / 2) * i), new PointF(width, (interval / 2) * i));
                g.DrawLine(p, new PointF((interval / 2) * i, 0), new PointF((interval / 2) * i, width));
            }

            g.Dispose();
            image.Save("testimg/test.jpg", ImageFormat.Jpeg);
            image.Dispose();
        }

        /// <summary>
        /// Writes a checkerboard to testimg/test1.jpg: interval-sized cells, orange where the row
        /// and column numbers differ in parity and light grey elsewhere. Only whole cells are
        /// painted, so width 250 with interval 100 gives a 2 by 2 board with orange cells at (100,
        /// 0) and (0, 100) and a 50-pixel grey strip at the right and bottom.
        /// </summary>
        public static void DrawTestPic(int width, int interval)
        {
            Bitmap image = new Bitmap(width, width);
            Graphics g = Graphics.FromImage(image);
            g.Clear(System.Drawing.Color.FromArgb(240,240 ,240));


           
            g.SmoothingMode = SmoothingMode.AntiAlias;//设置平滑模式
            Brush p = new SolidBrush(Color.FromArgb(213, 128, 37));
            for (int i = 1; i <= width / interval; i++)
            {
                for(int j = 1; j<=width/interval; j++)
                {
                    if(i % 2 == 1 && j % 2 == 0 || i % 2 == 0 && j % 2 == 1)
                    {
                        g.FillRectangle(p, (i-1) * interval, (j-1) * interval, interval, interval);
                    } 
                }
            }

            g.Dispose();
            image.Save("testimg/test1.jpg", ImageFormat.Jpeg);
            image.Dispose();
        }





        //纯色图绘制
        public static Bitmap CreateWhiteImage(int width, int height, System.Drawing.Color color)
        {
            // Returns a new bitmap filled entirely with color; the caller owns and disposes it.
            Bitmap bit = new Bitmap(width, height);

            Graphics graphics = Graphics.FromImage(bit);
            graphics.Clear(color);
            graphics.Dispose();
            return bit;
        }












        /// <summary>
        /// 生成点虚线圈图片
        /// </summary>
        public static BitmapSource DrawDottedCircleRed(int R)
        {
            // Same marker as DrawDottedCircle, with red dashes over the black outline.
            Bitmap image = new Bitmap(R, R);
            Graphics g = Graphics.FromImage(image);
            g.SmoothingMode = SmoothingMode.AntiAlias;//设置平滑模式
            Pen pen = new Pen(System.Drawing.Color.Black, 1);

            g.DrawEllipse(pen, 1, 1, R - 2, R - 2);
            Pen penDash = new Pen(System.Drawing.Color.Red, 1);
            penDash.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            penDash.DashPattern = new float[] { 4F, 4F };
            g.DrawEllipse(penDash, 1, 1, R - 2, R - 2);
            g.Dispose();

            return BitmapToBitmapSource(image);

        }

        /// <summary>
        /// Same marker as DrawDottedCircle, with orange dashes over the black outline.
        /// </summary>
        public static BitmapSource DrawDottedCircleOrange(int R)
        {
            Bitmap image = new Bitmap(R, R);
            Graphics g = Graphics.FromImage(image);
            g.SmoothingMode = SmoothingMode.AntiAlias;//设置平滑模式
            Pen pen = new Pen(System.Drawing.Color.Black, 1);
            g.DrawEllipse(pen, 1, 1, R - 2, R - 2);
            Pen penDash = new Pen(System.Drawing.Color.Orange, 1);
            penDash.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            penDash.DashPattern = new float[] { 4F, 4F };
            g.DrawEllipse(penDash, 1, 1, R - 2, R - 2);
            g.Dispose();

            return BitmapToBitmapSource(image);
        }

        /// <summary>
        /// Same marker as DrawDottedCircle, with light green dashes over the black outline.
        /// </summary>
        public static BitmapSource DrawDottedCircleGreen(int R)
        {
            Bitmap image = new Bitmap(R, R);
            Graphics g = Graphics.FromImage(image);
            g.SmoothingMode = SmoothingMode.AntiAlias;//设置平滑模式
            Pen pen = new Pen(System.Drawing.Color.Black, 1);
            g.DrawEllipse(pen, 1, 1, R - 2, R - 2);
            Pen penDash = new Pen(System.Drawing.Color.LightGreen, 1);
            penDash.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            penDash.DashPattern = new float[] { 4F, 4F };
            g.DrawEllipse(penDash, 1, 1, R - 2, R - 2);
            g.Dispose();

            return BitmapToBitmapSource(image);
        }

        /// <summary>
        /// A new Bitmap starts with every pixel transparent, so this returns an empty width-square
        /// image for WPF.
        /// </summary>
        public static BitmapSource DrawTransparent(int width)
        {
            return BitmapToBitmapSource(new Bitmap(width, width));
        }




        /// <summary>
        /// 绘制椭圆
        /// </summary>
        public static void DrawEllipse()
        {
            // Manual experiment: clears a PictureBox's graphics to red, saves DrawToBitmap's
            // capture of the control to testimg/test.png, then calls TransparentBlt from a red
            // off-screen canvas onto the control with white as the key and prints whether the call
            // succeeded. Nothing is returned.
            var pictureBox = new PictureBox()
            {
                Width = 700,
                Height = 400,
                BackColor = Color.White
            };
            Graphics g = pictureBox.CreateGraphics();
            g.Clear(Color.FromArgb(255, 255, 0, 0));
            //获取pic的内存图像
            Bitmap bitmap = new Bitmap(700, 400);
            pictureBox.DrawToBitmap(bitmap, new Rectangle(0, 0, 700, 400));
            bitmap.Save("testimg/test.png", ImageFormat.Png);
            Graphics g1 = Graphics.FromImage(new Bitmap(700, 400));
            g1.Clear(Color.FromArgb(255, 255, 0, 0));

            //源设备上下文句柄
            IntPtr ptrDc1 = g.GetHdc();
            //获取图形句柄
            IntPtr ptrDc2 = g1.GetHdc();
            Console.WriteLine(TransparentBlt(ptrDc1, 0, 0, 700, 400, ptrDc2, 0, 0, 699, 399, ParseRGB(Color.White)));
            pictureBox.Refresh();
        }

        public static void test()
        {
            // Timing experiment: keys a red disc out of an 800-pixel black square with
            // TransparentBlt, copying only the non-red pixels onto a nearly transparent canvas,
            // prints the stopwatch before and after the call, and saves the result to
            // testimg/merge.png.
            PictureBox pictureBox = new PictureBox();


            Bitmap b1 = new Bitmap(800, 800);
            Graphics G1 = Graphics.FromImage(b1);
            G1.Clear(Color.FromArgb(255, 0, 0, 0));
            G1.SmoothingMode = SmoothingMode.Default;
            Brush pen = new SolidBrush(Color.Red);
            G1.FillEllipse(pen, 0, 0, 800, 800);

            G1.Dispose();




            Bitmap b2 = new Bitmap(800, 800);
            Graphics G2 = Graphics.FromImage(b2);
            G2.Clear(Color.FromArgb(1, 0, 0, 0));
            G2.Dispose();




            //创建一个设备上下文环境句柄
            IntPtr destinationDc = CreateCompatibleDC(pictureBox.CreateGraphics().GetHdc());
            //将BITMAP对象读到设备对象destinationDc的上下文环境中
            SelectObject(destinationDc, b1.GetHbitmap());




            //检索指定显示设备或打印机设备的上下文环境句柄，随后可在GDI函数中使用该句柄绘图。
            Graphics g1 = Graphics.FromHdc(destinationDc);



            Graphics g2 = Graphics.FromImage(b2);

            //源设备上下文句柄
            IntPtr ptrDc1 = g1.GetHdc();
            IntPtr ptrDc2 = g2.GetHdc();

            Stopwatch sw = new Stopwatch();
            sw.Start();
            Console.WriteLine(sw.Elapsed.TotalMilliseconds);
            TransparentBlt(ptrDc2, 0, 0, 800, 800, ptrDc1, 0, 0, b1.Width, b1.Height, ParseRGB(Color.Red));
            Console.WriteLine(sw.Elapsed.TotalMilliseconds);
            sw.Stop();

            g1.ReleaseHdc(ptrDc1);
            g2.ReleaseHdc(ptrDc2);

            b2.Save("testimg/merge.png", ImageFormat.Png);
        }

        public static void test2()
        {
            // Timing experiment for the same keying done with Bitmap.MakeTransparent on red, saved
            // to testimg/merge1.png.
            Bitmap b1 = new Bitmap(800, 800);
            Graphics G1 = Graphics.FromImage(b1);
            G1.Clear(Color.FromArgb(255, 0, 0, 0));
            G1.SmoothingMode = SmoothingMode.Default;
            Brush pen = new SolidBrush(Color.Red);
            G1.FillEllipse(pen, 0, 0, 800, 800);
            G1.Dispose();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            Console.WriteLine(sw.Elapsed.TotalMilliseconds);
            b1.MakeTransparent(Color.Red);
            Console.WriteLine(sw.Elapsed.TotalMilliseconds);
            sw.Stop();




            b1.Save("testimg/merge1.png", ImageFormat.Png);
        }

        /// <summary>
        /// Returns a new bitmap of the same size that starts fully transparent and receives every
        /// pixel of bitmap except pure red ones, copied through TransparentBlt from a memory
        /// context holding bitmap's HBITMAP.
        /// </summary>
        public static Bitmap MakeTransparent(Bitmap bitmap, Color color)
        {

            PictureBox pictureBox = new PictureBox();
            Bitmap b = new Bitmap(bitmap.Width, bitmap.Height);
            Graphics g = Graphics.FromImage(b);
            g.Clear(Color.FromArgb(0, 255, 255, 255));
            g.Dispose();

            Graphics graphics1 = pictureBox.CreateGraphics();
            //创建一个设备上下文环境句柄
            IntPtr destinationDc = CreateCompatibleDC(graphics1.GetHdc());
            //将BITMAP对象读到设备对象destinationDc的上下文环境中
            SelectObject(destinationDc, bitmap.GetHbitmap());

            //检索指定显示设备或打印机设备的上下文环境句柄，随后可在GDI函数中使用该句柄绘图。
            Graphics graphics2 = Graphics.FromHdc(destinationDc);
            Graphics graphics3 = Graphics.FromImage(b);

            //源设备上下文句柄
            IntPtr ptrDc1 = graphics2.GetHdc();
            IntPtr ptrDc2 = graphics3.GetHdc();
            TransparentBlt(ptrDc2, 0, 0, bitmap.Width, bitmap.Height, ptrDc1, 0, 0, bitmap.Width, bitmap.Height, ParseRGB(Color.Red));

            graphics2.ReleaseHdc(ptrDc1);
            graphics3.ReleaseHdc(ptrDc2);

            graphics2.Dispose();
            graphics3.Dispose();
            graphics1.Dispose();

            return b;
        }

        /// <summary>
        /// Writes a 20-pixel fully transparent PNG named ic_transparent.png to the current
        /// directory.
        /// </summary>
        public static void DrawImage()
        {
            Bitmap bitmap = new Bitmap(20, 20);
            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.Transparent);
            graphics.Dispose();
            bitmap.Save("ic_transparent.png", ImageFormat.Png);
        }

        /// <summary>
        /// Returns the first installed GDI+ encoder whose MIME type matches exactly, such as
        /// image/jpeg, or null when none does.
        /// </summary>
        public static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Packs a colour into the Win32 COLORREF layout 0x00BBGGRR that TransparentBlt expects,
        /// dropping alpha: white gives 0x00FFFFFF and pure red (255, 0, 0) gives 0x000000FF.
        /// </summary>
        private static uint ParseRGB(Color color)
        {
            uint rgb;

            rgb = (uint)((color.B << 16) | (ushort)((color.G << 8) | (color.R)));

            return rgb;
        }

        /// <summary>
        /// Converts a GDI+ bitmap for WPF at its own pixel size; the HBITMAP from GetHbitmap is a
        /// GDI object and is released with DeleteObject once the BitmapSource has been created.
        /// </summary>
        public static BitmapSource BitmapToBitmapSource(Bitmap bitMap)
        {
            IntPtr ip = bitMap.GetHbitmap();
            BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(bitMap.Width, bitMap.Height));
            DeleteObject(ip);
            return bitmapSource;
        }


        /// <summary>
        /// Zeroes bytes 0 to 2 of every 4-byte pixel and keeps byte 3, so in 32-bit ARGB memory
        /// order the image becomes black with its original alpha, a silhouette of the same shape.
        /// It edits and returns the same bitmap and, like TransparentBlack, assumes 4 bytes per
        /// pixel with no row padding.
        /// </summary>
        public static unsafe Bitmap ClearToBlack(Bitmap bitmap)
        {

            int width = bitmap.Width;
            int height = bitmap.Height;
            PixelFormat pixelFormat = bitmap.PixelFormat;
            BitmapData bitData = bitmap.LockBits(new System.Drawing.Rectangle(new Point(0, 0), new Size(width, height)), ImageLockMode.ReadWrite, pixelFormat);
            var scan0 = (byte*)bitData.Scan0;
            for (int i = 0; i < width * height * 4; i++)
            {
                if (i % 4 != 3)
                {
                    scan0[i] = 0;

                }
            }

            bitmap.UnlockBits(bitData);
            return bitmap;
        }
        /// <summary>
        /// Subtracts brightness from the blue, green and red bytes 0 to 2 of every 4-byte pixel,
        /// clamping at 0, and leaves the alpha byte 3 unchanged; the pixel format is printed to the
        /// console first. Example: brightness 30 turns 100 into 70 and 20 into 0. It edits and
        /// returns the same bitmap under the same 4-bytes-per-pixel assumption.
        /// </summary>
        public static unsafe Bitmap setBrightness(Bitmap bitMap, int brightness)
        {
            int width = bitMap.Width;
            int height = bitMap.Height;
            PixelFormat pixelFormat = bitMap.PixelFormat;
            Console.WriteLine("像素格式：" + pixelFormat.ToString());

            BitmapData bitData = bitMap.LockBits(new System.Drawing.Rectangle(new Point(0, 0), new Size(width, height)), ImageLockMode.ReadWrite, pixelFormat);
            var scan0 = (byte*)bitData.Scan0;
            for (int i = 0; i < width * height * 4; i++)
            {
                if (i % 4 != 3)
                {
                    if (scan0[i] < brightness)
                    {
                        scan0[i] = 0;
                    }
                    else
                    {
                        scan0[i] = (byte)(scan0[i] - brightness);
                    }

                }
            }
            bitMap.UnlockBits(bitData);

            return bitMap;
        }

    }
}
