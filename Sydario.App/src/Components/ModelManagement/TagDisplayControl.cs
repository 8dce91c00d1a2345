/*
 * Renders a model's tag list as a wrapping row of small rounded badges, or as gray placeholder
 * text when the list is null or empty. Assigning Tags fires the dependency-property callback,
 * which rebuilds Items from scratch. Each tag becomes a TagItem whose text comes from the
 * domain-level display-name lookup.
 */
using Sydario.ModelManagement.Models;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sydario.App.Components.ModelManagement
{
    /// <summary>
    /// 专门用于显示模型标签的自定义控件
    /// </summary>
    public class TagDisplayControl : ItemsControl
    {
        /// <summary>
        /// Items go into a WrapPanel, so a long tag list flows onto extra lines instead of widening
        /// the card. The control takes no keyboard focus.
        /// </summary>
        public TagDisplayControl()
        {
            // 设置为水平排列的面板
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            
            // 禁用焦点
            Focusable = false;

            // 设置垂直居中对齐
            VerticalAlignment = VerticalAlignment.Center;
        }
        
        // 标签属性
        public List<string> Tags
        {
            get => (List<string>)GetValue(TagsProperty);
            set => SetValue(TagsProperty, value);
        }

        public static readonly DependencyProperty TagsProperty =
            DependencyProperty.Register(nameof(Tags), typeof(List<string>), typeof(TagDisplayControl),
                new PropertyMetadata(new List<string>(), OnTagsChanged));
        
        /// <summary>
        /// This runs only when Tags is replaced by a different list. Adding to or removing from the
        /// same list instance does not call it, so callers must assign a new list to refresh the
        /// badges.
        /// </summary>
        private static void OnTagsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TagDisplayControl control)
            {
                control.UpdateItems();
            }
        }
        
        private void UpdateItems()
        {
            // Clearing first makes each rebuild replace the previous badges rather than add to
            // them.
            Items.Clear();

            // A null list and an empty list both show the placeholder, so a control whose tags
            // were assigned is never left blank.
            if (Tags == null || Tags.Count == 0)
            {
                var textBlock = new TextBlock
                {
                    Text = "未设置",
                    FontSize = 11,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Items.Add(textBlock);
                return;
            }
            
            // 显示所有标签
            foreach (var tag in Tags)
            {
                // Duplicates are kept, so a list holding the same tag twice yields two badges.
                Items.Add(new TagItem(tag));
            }
        }
    }
    
    /// <summary>
    /// 单个标签显示项
    /// </summary>
    public class TagItem : Border
    {
        public TagItem(string tagValue)
        {
            // A null tag is stored as an empty string, so the display lookup always gets a
            // non-null argument.
            TagValue = tagValue ?? string.Empty;
            
            // 设置标签样式，使其看起来像标签
            Background = System.Windows.Media.Brushes.LightBlue;
            CornerRadius = new System.Windows.CornerRadius(4);
            Padding = new System.Windows.Thickness(4, 2, 4, 2);
            Margin = new System.Windows.Thickness(0, 0, 4, 0);
            
            var textBlock = new TextBlock
            {
                Text = GetTagDisplayName(TagValue),
                FontSize = 10,
                Foreground = System.Windows.Media.Brushes.DarkBlue
            };
            
            Child = textBlock;
        }
        
        public string TagValue { get; }

        /// <summary>模型优先级 Tag → 卡片短标签：统一走领域层 <see cref="ModelTags.GetDisplayName"/>。</summary>
        private static string GetTagDisplayName(string tag) => ModelTags.GetDisplayName(tag);
    }
}
