/*
 * A modal dialog for editing one short name. The constructor pre-fills and selects the current
 * value, then lists up to five non-blank history entries as buttons that copy their text into the
 * box. The static Show builds the dialog, attaches the owner and blocks until it closes. It
 * returns the trimmed text only when Save passes validation, and null on Cancel or any other
 * close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Sydario.App
{
    public partial class RoleNameEditDialog : Window
    {
        /// <summary>
        /// Set only by the Save and Cancel handlers. Show reads it only when DialogResult is true.
        /// </summary>
        public string? ResultValue { get; private set; }

        public RoleNameEditDialog(string title, string fieldLabel, string currentValue, IReadOnlyList<string>? history)
        {
            InitializeComponent();
            Title = title;
            TitleTextBlock.Text = title;
            FieldLabelTextBlock.Text = fieldLabel;
            ValueTextBox.Text = currentValue ?? string.Empty;
            ValueTextBox.SelectAll();

            HistoryPanel.Children.Clear();
            // Keeps the given order and takes the first five non-blank entries, so ["A", " ", "B"]
            // gives ["A", "B"]. A null history becomes an empty list and takes the hint-only
            // branch.
            var recent = history?.Where(h => !string.IsNullOrWhiteSpace(h)).Take(5).ToList() ?? new List<string>();
            if (recent.Count == 0)
            {
                HistoryHintTextBlock.Text = "暂无曾用名记录。";
            }
            else
            {
                HistoryHintTextBlock.Text = "最近曾用名（点击填入）：";
                foreach (var nick in recent)
                {
                    // Tag holds the same name as Content, and the click handler reads it back from
                    // Tag.
                    var chip = new Button
                    {
                        Content = nick,
                        Margin = new Thickness(0, 0, 8, 8),
                        Padding = new Thickness(10, 4, 10, 4),
                        Cursor = Cursors.Hand,
                        Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)),
                        BorderThickness = new Thickness(0),
                        Tag = nick
                    };
                    // Picking an entry replaces the text and reselects it, so typing straight away
                    // overwrites it.
                    chip.Click += (_, _) =>
                    {
                        ValueTextBox.Text = (string)chip.Tag!;
                        ValueTextBox.Focus();
                        ValueTextBox.SelectAll();
                    };
                    HistoryPanel.Children.Add(chip);
                }
            }

            // Focus is requested again once the window has loaded, because focus set during
            // construction happens before the window is displayed.
            Loaded += (_, _) => { ValueTextBox.Focus(); };
        }

        public static string? Show(Window? owner, string title, string fieldLabel, string currentValue, IReadOnlyList<string>? history)
        {
            var d = new RoleNameEditDialog(title, fieldLabel, currentValue, history) { Owner = owner };
            // ShowDialog returns bool?. False or null, for example from the title-bar close,
            // yields null.
            return d.ShowDialog() == true ? d.ResultValue : null;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var trimmed = (ValueTextBox.Text ?? string.Empty).Trim();
            // Rejects an empty result and anything 32 characters or longer after trimming. "  abc
            // " becomes "abc" (length 3) and is accepted. On rejection the dialog stays open.
            if (trimmed.Length is >= 32 or 0)
            {
                MessageBox.Show(this, "请输入 1–31 个字符。", "无效输入", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ResultValue = trimmed;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ResultValue = null;
            DialogResult = false;
            Close();
        }
    }
}
