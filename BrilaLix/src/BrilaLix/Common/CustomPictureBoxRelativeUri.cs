/*
 * An image control that acts as a button by swapping PNG assets looked up by name in the entry
 * assembly's Assets folder: the base name when idle, the "_hover" variant on mouse enter, the
 * "_click" variant on left-button down, and the base name again on leave. Bitmaps are cached in a
 * static dictionary keyed by asset name and shared by all instances. Setting ImageName should come
 * first, since it loads the base image that missing variants fall back to. The disabled state dims
 * the control and stops hover and click swaps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;


namespace BrilaLix.Common
{
    public class CustomPictureBoxRelativeUri : Image
    {
        public enum State
        {
            normal,
            disabled
        }

        /// <summary>
        /// The mouse handlers read this: in normal they swap images, while in disabled they skip
        /// the swap and mark left-button events handled.
        /// </summary>
        public State buttonState = State.normal;

        private string mImageName;

        public string ImageName
        {
            get
            {
                return mImageName;
            }
            set
            {
                mImageName = value;
                // A new name puts the state back to normal but leaves Opacity as it was, so a
                // dimmed control stays dimmed.
                buttonState = State.normal;
                SetDefaultImage();
            }
        }

        public void SetDisabledState()
        {
            buttonState = State.disabled;
            this.Opacity = 0.4;
            SetDefaultImage();
        }

        public void SetNormalState()
        {
            buttonState = State.normal;
            // The image is not reloaded here, so Source keeps whatever was last set.
            this.Opacity = 1;
        }

        private void SetDefaultImage()
        {
            SetImage(this.mImageName);
        }

        /// <summary>
        /// Once a name is added it is never reloaded, and that includes names mapped to a fallback
        /// image or to null.
        /// </summary>
        private static Dictionary<string, BitmapImage> dictAssets = new Dictionary<string, BitmapImage>();
        public BitmapImage BitmapFromUri(string imageName)
        {
            string relativePath = "Assets/" + imageName + ".png";
            // For the name "play", the path part is "Assets/play.png" inside the component named
            // after the entry assembly.
            string packUri = string.Format("pack://application:,,,/{0};component/{1}", Assembly.GetEntryAssembly().GetName(), relativePath);


            Uri uri = new Uri(packUri);
            try
            {
                // Called only to probe that the resource exists; its stream is closed at once. If it
                // throws, null tells SetImage to fall back to the normal image.
                System.Windows.Application.GetResourceStream(uri).Stream.Dispose();
            }
            catch (Exception)
            {
                return null;
            }
            return new BitmapImage(uri);
        }

        private void SetImage(string imageName)
        {
            // A cache hit returns the stored entry even if it is null, so a missing asset is
            // probed only once.
            if (dictAssets.ContainsKey(imageName))
            {
                Source = dictAssets[imageName];
            }
            else
            {
                BitmapImage oImage = BitmapFromUri(imageName);
                if (oImage != null)
                {
                    dictAssets.Add(imageName, oImage);
                    Source = oImage;
                }
                else
                {
                    // The variant is missing, so its key is mapped to the normal image's entry,
                    // which the ImageName setter loads. If the normal image is missing too, the
                    // key maps to no image.
                    string imageNameNormal = GetNormalImageName(imageName);
                    dictAssets.TryGetValue(imageNameNormal, out BitmapImage oNormalImage);
                    dictAssets.Add(imageName, oNormalImage);
                    Source = oNormalImage;
                }

            }
        }

        private string GetNormalImageName(string imageName)
        {
            // The markers are removed anywhere in the name, so "play_hover" and "play_click" both
            // become "play".
            return imageName.Replace("_click", "").Replace("_hover", "").Replace("_disabled", "");
        }

        public CustomPictureBoxRelativeUri()
        {
            // All four handlers are attached for the life of the control.
            this.MouseEnter += new MouseEventHandler(this.CustomButtonImage_MouseEnter);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(this.CustomButtonImage_MouseDown);
            this.MouseLeave += new MouseEventHandler(this.CustomButtonImage_MouseLeave);
            this.MouseLeftButtonUp += new MouseButtonEventHandler(this.CustomButtonImage_MouseLeftButtonUp);
        }

        private void CustomButtonImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.buttonState == State.disabled)
            {
                // Marking the release as handled keeps ordinary handlers further along the route,
                // such as a parent's click logic, from seeing it.
                e.Handled = true;
            }

        }

        private void CustomButtonImage_MouseLeave(object sender, MouseEventArgs e)
        {
            // This runs in every state, so leaving a disabled control also restores the base
            // image.
            SetImage(this.mImageName);
        }

        private void CustomButtonImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.buttonState == State.normal)
            {
                SetImage(this.mImageName + "_click");
            }
            else
            {
                e.Handled = true;
            }

        }

        private void CustomButtonImage_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.buttonState == State.normal)
            {
                SetImage(this.mImageName + "_hover");
            }
        }
    }
}
