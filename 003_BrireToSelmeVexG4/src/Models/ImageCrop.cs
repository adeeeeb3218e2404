/*
 * Recognises known screens on a sound level meter's display by comparing fixed rectangles of a
 * screenshot with reference bitmaps. The constructor loads the reference images from application
 * resources into a list of CropSpec entries, each holding an ID and the rectangle to cut out.
 * GetSGImage fetches the screenshot over HTTP. CheckMeterDisplay crops that image with each spec
 * in turn and returns the ID of the first spec whose pixels match byte for byte, or None.
 * SaveTarget writes a crop out as a new reference image.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.LDCommon.Properties;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.G4.Models
{
    public class ImageCrop
    {
        public static bool CapturingTargets = false;

        // We'll use this with its cdecl calling convention to compare pixel values quickly
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp(IntPtr b1, IntPtr b2, long count);

        /// <summary>
        /// SaveTarget uses an ID's numeric value as an index into Specs, so the first five IDs must
        /// stay in the order the constructor adds their specs; None is the no-match result and
        /// LDLogo has no spec.
        /// </summary>
        public enum ID { CertExpired, CalFailed, SaveResults, CalibrateTab, StopRequired, None, LDLogo };

        // Here we hardcode the crop locations for our targets. They can be calculated
        // dynamically, but it's easier to just hardcode them.
        private IList<CropSpec> Specs = new List<CropSpec>();

        /// <summary>
        /// Constructor to initialize our crop values and load our target images.
        /// </summary>
        public ImageCrop()
        {
            // If a resource fails to load, the specs added before it are kept, the rest are
            // skipped and a message is shown; the object still works with fewer targets.
            try
            {
                var imageStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/G4;component/Images/CertExpired.bmp"));
                // The four numbers are the left, top, width and height in pixels of the rectangle
                // cut from the meter screenshot.
                Specs.Add(new CropSpec(ImageCrop.ID.CertExpired, 20, 87, 128, 22, new System.Drawing.Bitmap(imageStream.Stream)));

                imageStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/G4;component/Images/CalFailed.bmp"));
                Specs.Add(new CropSpec(ImageCrop.ID.CalFailed, 0, 120, 60, 24, new System.Drawing.Bitmap(imageStream.Stream)));

                imageStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/G4;component/Images/CalSaveResults.bmp"));
                Specs.Add(new CropSpec(ImageCrop.ID.SaveResults, 0, 120, 25, 30, new System.Drawing.Bitmap(imageStream.Stream)));

                imageStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/G4;component/Images/CalibrateTab.bmp"));
                Specs.Add(new CropSpec(ImageCrop.ID.CalibrateTab, 0, 32, 2, 70, new System.Drawing.Bitmap(imageStream.Stream)));

                imageStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/G4;component/Images/StopRequired.bmp"));
                Specs.Add(new CropSpec(ImageCrop.ID.StopRequired, 25, 85, 120, 25, new System.Drawing.Bitmap(imageStream.Stream)));
            }
            catch (Exception)
            {
                MsgBox.Show(Resources.GIDS_IMAGE_FILES_MISSING);
            }
        }

        // Acquires an image from the Sound Level Meter using
        // the integrated internet webserver.
        public static System.Drawing.Bitmap GetSGImage(string ipAddress, int port, string sessionCookie = null)
        {
            // Returns null when the request fails, since GetResponse throws on failure and the
            // exception is swallowed, and also for any status other than 200.
            System.Drawing.Bitmap result = null;

            string uriAddress = string.Format("http://{0}:{1}/sdk?val=4000", ipAddress, port);
            Uri uri = new Uri(uriAddress);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriAddress);
            if (!string.IsNullOrEmpty(sessionCookie)) request.Headers.Add("Cookie", sessionCookie);

            HttpWebResponse webResponse = null;

            try { webResponse = (HttpWebResponse)request.GetResponse(); }
            catch (Exception) { }

            using (webResponse)
            {
                if (webResponse != null && webResponse.StatusCode == HttpStatusCode.OK)
                {
                    var imageData = new System.IO.MemoryStream();
                    // The whole body is copied into memory first; the MemoryStream stays open
                    // because a Bitmap built from a stream keeps reading from it for its whole
                    // lifetime.
                    using (var responseStream = webResponse.GetResponseStream()) responseStream.CopyTo(imageData);
                    result = new System.Drawing.Bitmap(imageData);
                }
            }

            return result;
        }

        // Scan through our list of targets, and return the first one that matches the screen image.
        // We'll scan from the beginning of the list, so list more specific or more important 
        // targets before more general or less important targets. 
        public ID CheckMeterDisplay(System.Drawing.Bitmap bitmap)
        {
            // Specs are tried in list order and the first match wins; a null bitmap shows an error
            // and yields None.
            ID result = ID.None;
            if (bitmap != null)
            {
                foreach (CropSpec spec in Specs)
                {
                    // A crop that falls outside the screenshot comes back null and counts as no
                    // match, so the scan moves on.
                    if (CompareMemCmp(CropImage(bitmap, spec.X, spec.Y, spec.W, spec.H), spec.Target))
                    {
                        result = spec.ID;
                        break;
                    }
                }
            }
            else
            {
                MsgBox.Show(Resources.GIDS_FAILED_ACQUIRE_SG_IMAGE);
            }

            return result;
        }

        // Crops an image according to our specifications.
        private System.Drawing.Bitmap CropImage(System.Drawing.Bitmap src, int x, int y, int w, int h)
        {
            System.Drawing.Bitmap destinationBitmap = null;
            System.Drawing.Bitmap originalImage = new System.Drawing.Bitmap(src);
            System.Drawing.Rectangle sourceRectangle = new System.Drawing.Rectangle(x, y, w, h);

            try
            {
                // Converting to 32bpp ARGB gives every crop the format CompareMemCmp locks with;
                // Clone throws when the rectangle is not inside the image, and null is then
                // returned.
                destinationBitmap = originalImage.Clone(sourceRectangle, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }

            catch
            {
                // Fail silently.
            }

            return destinationBitmap;
        }

        // Do a fast compare of two bitmaps using the dlls memory-comparison (memcomp) function.
        private static bool CompareMemCmp(System.Drawing.Bitmap b1, System.Drawing.Bitmap b2)
        {
            bool result = false;
            if (b1 == null || b2 == null) return false;

            // Both bitmaps are locked as 32bpp ARGB, so a reference BMP stored in another pixel
            // format is converted before the bytes are compared.
            System.Drawing.Imaging.BitmapData bd1 = b1.LockBits(new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), b1.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData bd2 = b2.LockBits(new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), b2.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            try
            {
                IntPtr bd1scan0 = bd1.Scan0;
                IntPtr bd2scan0 = bd2.Scan0;

                int stride = bd1.Stride;
                // The byte count is the first bitmap's stride times its height, so row padding is
                // included; for example, a 60 by 24 crop at 4 bytes per pixel gives stride 240 and
                // 5760 bytes.
                int len = stride * b1.Height;

                result = (memcmp(bd1scan0, bd2scan0, len) == 0);
            }
            finally
            {
                b1.UnlockBits(bd1);
                b2.UnlockBits(bd2);
            }
            return result;
        }

        // Save a portion of an image. This is used when capturing targets that
        // will be compared with images from the Sound Level Meter.
        public void SaveTarget(System.Drawing.Bitmap image, ID id)
        {
            // Relies on the enum value of id matching the position of its spec in Specs, as the
            // constructor adds them; an id at or beyond Specs.Count does nothing.
            int i = (int)id;
            System.Drawing.Bitmap bitmap = null;
            if (i < Specs.Count)
            {
                try
                {
                    bitmap = CropImage(image, Specs[i].X, Specs[i].Y, Specs[i].W, Specs[i].H);
                    // Also saves a copy to a fixed temporary path; any failure of the crop or of
                    // this save is ignored.
                    bitmap.Save(@"C:\Temp\TempBitMap.bmp");
                }
                catch { }

                try
                {
                    // Files go to an Images folder relative to the current working directory; if
                    // cropping returned null, the save throws and the empty catch swallows the
                    // exception.
                    switch (id)
                    {
                        case ID.CalFailed:
                            bitmap.Save(@"Images\CalFailed.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                            break;
                        case ID.SaveResults:
                            bitmap.Save(@"Images\CalSaveResults.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                            break;
                        case ID.CalibrateTab:
                            bitmap.Save(@"Images\CalibrateTab.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                            break;
                        case ID.CertExpired:
                            bitmap.Save(@"Images\CertExpired.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                            break;
                        case ID.StopRequired:
                            bitmap.Save(@"Images\StopRequired.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
                            break;
                    }
                }

                catch { }
            }
        }

        public static void CaptureCroppedTargets(string ipAddress, int port)
        {
        }
    }

    // Each of our target specifications will be saved as an instance of this class.
    public class CropSpec
    {
        /// <summary>
        /// Stores the ID, the crop rectangle and the reference bitmap as given, without any checks.
        /// </summary>
        public CropSpec(ImageCrop.ID id, int x, int y, int w, int h, System.Drawing.Bitmap target)
        {
            ID = id; X = x; Y = y; W = w; H = h; Target = target;
        }

        public ImageCrop.ID ID { get; set;}
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
        public System.Drawing.Bitmap Target { get; set; }
    }
}
