/*
 * Code-behind for the panel window that shows an image decoded from an ApiPredictResponse, a
 * stream frame, the list of accepted items and a list of candidates. Initialize fills both lists
 * from the response, the Add and Remove buttons in item rows move entries into or out of the
 * accepted list, and ReturnItems hands that list back. VisiblePopup and HiddenPopup are always
 * toggled in opposite directions, so exactly one is shown.
 */
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Responses;
using Resto.Framework.Common.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Resto.Framework.Common;

namespace LormeDor.Front.Plugins.GalnoZo.UI
{
    /// <summary>
    /// Логика взаимодействия для SuggestionOverlay.xaml
    /// </summary>
    public partial class SuggestionOverlay : Window
    {
        /// <summary>
        /// Bound to the prediction control; the list ReturnItems gives back, edited by Add_Click
        /// and Remove_Click.
        /// </summary>
        private BindingList<ApiOrderItem> Predictions = new BindingList<ApiOrderItem>();

        /// <summary>
        /// Bound to the suggestion control; candidates offered for picking.
        /// </summary>
        private BindingList<ApiOrderItem> Suggestions = new BindingList<ApiOrderItem>();

        public SuggestionOverlay()
        {
            InitializeComponent();

            prediction.ItemsSource = Predictions;
            suggestion.ItemsSource = Suggestions;
        }

        public void Initialize(ApiPredictResponse prediction)
        {
            // Starts collapsed; ShowView opens it.
            VisiblePopup.Visibility = Visibility.Hidden;
            HiddenPopup.Visibility = Visibility.Visible;

            Predictions.Clear();
            Suggestions.Clear();
            imageHolder.Source = null;

            if (prediction != null)
            {
                // The using covers the whole if; when decoding yields null the image area stays
                // empty.
                using (var image = ImageHelper.FromBase64String(prediction.Data.ImageBase64))
                if (image != null)
                {
                    using (var memory = new MemoryStream())
                    {
                        image.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);

                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        // A separate copy of the bytes backs the BitmapImage, so it stays readable
                        // after the outer stream is disposed at the end of the using.
                        bitmapImage.StreamSource = new MemoryStream(memory.ToArray());
                        bitmapImage.EndInit();

                        imageHolder.Source = bitmapImage;
                    }
                }

                // Predictions start as the predicted items, while Suggestions get those items
                // followed by the extra suggestions; 2 predictions and 3 suggestions give 2
                // accepted items and 5 candidates.
                Predictions.AddRange(prediction.Data.Predictions);
                Suggestions.AddRange(prediction.Data.Predictions);
                Suggestions.AddRange(prediction.Data.Suggestions);
            }
        }

        public void ShowView()
        {
            VisiblePopup.Visibility = Visibility.Visible;
            HiddenPopup.Visibility = Visibility.Hidden;
        }
        
        public void HideView()
        {
            VisiblePopup.Visibility = Visibility.Hidden;
            HiddenPopup.Visibility = Visibility.Visible;
        }
        
        public void Clear()
        {
            Predictions.Clear();
            Suggestions.Clear();
            imageHolder.Source = null;
        }

        public List<ApiOrderItem> ReturnItems()
        {
            // A new list, so later edits to Predictions do not change what the caller holds; the
            // items themselves are shared.
            return Predictions.ToList();
        }

        public void ChangeStreamFrame(System.Drawing.Image image)
        {
            using (var memory = new MemoryStream())
            {
                // Converted the same way as in Initialize; each frame replaces the previous
                // bitmap.
                image.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = new MemoryStream(memory.ToArray());
                bitmapImage.EndInit();

                streamHolder.Source = bitmapImage;
            }
        }
        
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // The clicked row's data item; Add does not check for duplicates, so clicking twice
            // adds it twice.
            var element = (sender as Button).DataContext as ApiOrderItem;
            Predictions.Add(element);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var element = (sender as Button).DataContext as ApiOrderItem;
            // BindingList.Remove removes only the first matching entry.
            Predictions.Remove(element);
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            VisiblePopup.Visibility = Visibility.Hidden;
            HiddenPopup.Visibility = Visibility.Visible;
        }

        private void Show_Click(object sender, RoutedEventArgs e)
        {
            VisiblePopup.Visibility = Visibility.Visible;
            HiddenPopup.Visibility = Visibility.Hidden;
        }
    }
}
