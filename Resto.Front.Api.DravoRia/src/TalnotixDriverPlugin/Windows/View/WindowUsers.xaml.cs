/*
 * Modal WPF dialog where the user picks a report type and its parameters, and the caller reads the
 * choice from Result after the dialog closes. The selected ComboBoxItem's Uid is parsed as a
 * TypeReport value. Choosing a type collapses every settings panel and shows the one that type
 * needs, and the text handlers keep the generate button enabled only while the visible number
 * boxes are filled. A generate click packs the id and up to two strings into Result and sets
 * DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Resto.Front.Api.DravoRia.Resourses;

namespace Resto.Front.Api.TalnotixDriverPlugin.Windows.View
{
    public partial class WindowUsers : Window
    {
        /// <summary>
        /// Null until a generate click succeeds. Item1 is the report id and Item2 and Item3 are the
        /// start and end values, with Item3 left empty for a single Z-report number.
        /// </summary>
        public Tuple<int, string, string> Result { get; private set; }
        private readonly List<UIElement> ReportSettingsPanels;
        /// <summary>
        /// Starts at -1 but is overwritten by every TryParse, which writes 0 when parsing fails.
        /// </summary>
        private int selectedReportId = -1;


        public WindowUsers()
        {
            InitializeComponent();

            ReportButton.IsEnabled = false;

            startDatePicker.SelectedDate = DateTime.Now;
            endDatePicker.SelectedDate = DateTime.Now;

            InitLanguage();

            zReportNumberTextBox.TextChanged += ZReportNumberTextBox_TextChanged;

            // Holds every settings panel so that a selection change can collapse them all before
            // showing one.
            ReportSettingsPanels = new List<UIElement>
            {
                dateRangePanel,
                sp_ZReportNum,
                sp_ZReportNumRange
            };
        }

        private void GenerateReportButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the Uid is null, so TryParse fails and the dialog closes with
            // DialogResult false while Result stays null.
            if (!int.TryParse((ReportTypeComboBox.SelectedItem as ComboBoxItem)?.Uid, out selectedReportId))
            {
                DialogResult = false;
                return;
            }

            string firstValue = string.Empty;
            string secondValue = string.Empty;

            switch (selectedReportId)
            {
                case (int)TypeReport.ByDateFyll:
                case (int)TypeReport.SumPeriodicReport:

                    firstValue = startDatePicker.SelectedDate?.ToString("yyyy.MM.dd") ?? "";
                    secondValue = endDatePicker.SelectedDate?.ToString("yyyy.MM.dd") ?? "";

                    break;

                case (int)TypeReport.ByZReportNumberFyll:

                    firstValue = zReportNumberTextBox.Text;
                    break;

                case (int)TypeReport.SumPeriodicReportByNumber:

                    firstValue = tb_FromReportNumber.Text;
                    secondValue = tb_ToReportNumber.Text;
                    break;
            }

            // An id outside the four cases still reaches this point, with both strings empty.
            Result = Tuple.Create(selectedReportId, firstValue, secondValue);

            DialogResult = true;
        }

        private void ReportTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unlike the generate handler, this uses int.Parse, so a null or non-numeric Uid
            // throws.
            int selectedReportType = int.Parse((ReportTypeComboBox.SelectedItem as ComboBoxItem)?.Uid);

            ReportSettingsPanels.ForEach(panel => panel.Visibility = Visibility.Collapsed);

            ReportButton.IsEnabled = false;

            switch (selectedReportType)
            {
                case (int)TypeReport.ByDateFyll:
                case (int)TypeReport.SumPeriodicReport:

                    // Date types enable the button at once because the constructor preset both
                    // pickers to today.
                    dateRangePanel.Visibility = Visibility.Visible;
                    ReportButton.IsEnabled = true;
                    break;

                case (int)TypeReport.ByZReportNumberFyll:

                    sp_ZReportNum.Visibility = Visibility.Visible;
                    // Clearing the text raises TextChanged, which re-evaluates the button and
                    // leaves it disabled until a number is typed.
                    zReportNumberTextBox.Text = string.Empty;
                    break;

                case (int)TypeReport.SumPeriodicReportByNumber:

                    sp_ZReportNumRange.Visibility = Visibility.Visible;
                    tb_FromReportNumber.Text = string.Empty;
                    tb_ToReportNumber.Text = string.Empty;
                    break;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void InitLanguage()
        {

            reportlable.Content = Resource.LableTextEnterZReportNumber;
            LableHead.Content = Resource.LableTextSelectReportType;


            List<string> comboBoxItems = new List<string>
            {
                Resource.ComboBoxItemByDatefull,
                Resource.ComboBoxItemByZReportNumberfyll,
                Resource.ComboBoxItemSumPeriodicReport,
                Resource.ComboBoxItemSumPeriodicReportByNumber,
            };


            // Captions are assigned by position, so item i gets caption i whatever its Uid says.
            // More than four items would make the list index throw. The report id comes from each
            // item's Uid, not from the Tag set here.
            for (int i = 0; i < ReportTypeComboBox.Items.Count; i++)
            {
                ComboBoxItem item = (ComboBoxItem)ReportTypeComboBox.Items[i];
                item.Content = comboBoxItems[i];
                item.Tag = i;
            }


            ReportButton.Content = Resource.ButtonGenerateReport;
            CancelButton.Content = Resource.ButtonTextCancel;
        }

        /// <summary>
        /// Reads the number boxes of the visible panel: the single number, or both range ends.
        /// </summary>
        private bool EnableReporButton() =>
            sp_ZReportNum.Visibility == Visibility.Visible ? !string.IsNullOrEmpty(zReportNumberTextBox.Text) :
            !string.IsNullOrEmpty(tb_FromReportNumber.Text) && !string.IsNullOrEmpty(tb_ToReportNumber.Text);

        private void ZReportNumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ReportButton.IsEnabled = EnableReporButton();
        }

        private void tb_FromReportNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            ReportButton.IsEnabled = EnableReporButton();
        }

        private void tb_ToReportNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            ReportButton.IsEnabled = EnableReporButton();
        }

        /// <summary>
        /// Values run from 0 to 3 and are compared with the parsed Uid, so an item whose Uid is "2"
        /// selects ByZReportNumberFyll and its single-number panel.
        /// </summary>
        internal enum TypeReport
        {
            ByDateFyll,
            SumPeriodicReport,
            ByZReportNumberFyll,
            SumPeriodicReportByNumber
        }

    }
}
