/*
 * Restyles windows by finding their controls through field names read by reflection. Attach hooks
 * the main window's Loaded event to Apply, and hooks a class-wide Window Loaded handler to
 * PolishDialog for other windows. Apply recolors the header, tree and file list, adds an adapter
 * picker, then starts ApplySpaceWorkspace and FollowSingleDevice. ApplySpaceWorkspace lays a
 * Canvas of new buttons that invoke the hidden originals' click handlers, and it refreshes status
 * text from the window's fields and the static TcpHashMap dictionary every 350 ms.
 * FollowSingleDevice polls that dictionary every 450 ms to select a lone connected device. Capture
 * must run before Apply for the header to be restyled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VelraZo {
public static class Theme {
    /// <summary>
    /// Every brush comes from Paint, so each is frozen and can be shared by all windows this class
    /// touches.
    /// </summary>
    static readonly Brush Surface=Paint("#0E1420");
    static readonly Brush White=Paint("#FFFFFF");
    static readonly Brush Ink=Paint("#EDF4FF");
    static readonly Brush Navy=Paint("#0B101A");
    static readonly Brush Pale=Paint("#24354F");
    static readonly Brush Accent=Paint("#91EDF4");
    static readonly Brush AccentHover=Paint("#AEF5F9");
    static readonly Brush Line=Paint("#26334A");
    static readonly Brush Secondary=Paint("#171F30");
    static readonly Brush Muted=Paint("#A5B2C9");
    static readonly Brush HeaderText=Paint("#E5EDF2");
    static readonly Brush HeaderButton=Paint("#24333E");
    /// <summary>
    /// Set only by Capture. While settingsLink is null, CommonGrid finds no grid containing it, so
    /// Apply leaves the whole header strip unchanged.
    /// </summary>
    static Label settingsLink,helpLink;
    /// <summary>
    /// Loaded once and reused for every window. It stays null if the image file is missing or
    /// unreadable, so each later window retries the load.
    /// </summary>
    static ImageSource appIcon;

    public static void SetWorkingDirectory() {
        // After this, relative paths resolve against the executable's folder rather than the
        // folder the process was started from.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
    }
    public static void Capture(int connector,object control) {
        // Only connector ids 4 and 5 are kept and any other id is ignored. A control that is not a
        // Label is stored as null.
        if(connector==4) settingsLink=control as Label;
        if(connector==5) helpLink=control as Label;
    }
    public static void Attach(Window window) {
        // Call once per main window: each call registers another process-wide class handler that
        // is never removed, so two calls would polish every dialog twice.
        window.Loaded += delegate { Apply(window); };
        EventManager.RegisterClassHandler(
            typeof(Window),FrameworkElement.LoadedEvent,new RoutedEventHandler(delegate(object sender,RoutedEventArgs args) {
                Window child=sender as Window;
                // Skips the main window, which Apply handles, and any event whose original source
                // is not the window itself.
                if(child==null || child==window || args.OriginalSource!=child) return;
                // Deferred to Loaded priority so the dialog's content has been built before
                // PolishDialog walks its visual tree.
                child.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(
                    delegate { PolishDialog(child); }));
            }));
    }
    static bool ContainsBrand(string value) {
        // The match ignores case. Rebrand uses the same case-insensitive pattern, so every
        // occurrence in any casing is replaced.
        return value!=null && value.IndexOf("SpinDisplay",StringComparison.OrdinalIgnoreCase)>=0;
    }
    static string Rebrand(string value) {
        return Regex.Replace(value,"SpinDisplay","VelraZo",RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// Only the title and font change when any of the three named fields is missing, so a window of
    /// a different shape is otherwise left as it is.
    /// </summary>
    static void Apply(Window window) {
        window.Title="VelraZo";
        window.FontFamily=new FontFamily("Segoe UI, Microsoft YaHei UI");
        TextBlock brand=Field(window,"txtTitle") as TextBlock;
        FrameworkElement tree=Field(window,"Multi_Tree") as FrameworkElement;
        ListView list=Field(window,"ListView_Files") as ListView;
        if(brand==null || tree==null || list==null) return;
        brand.Text="VelraZo";
        ApplyAppIcon(window,brand);
        brand.FontWeight=FontWeights.SemiBold;
        brand.Foreground=White;
        brand.FontSize=16;
        window.Background=Surface;
        // The header is the nearest Grid above the title that also contains the settings link.
        Grid strip=CommonGrid(brand,settingsLink);
        if(strip!=null) {
            strip.Background=Navy;
            // The picker spans every strip column and is placed by its left margin, so it overlays
            // the header rather than taking a cell. Z-index 3 keeps it above the other header
            // content.
            Button adapter=BuildAdapterPicker(window);
            Grid.SetRow(adapter,Grid.GetRow(brand));Grid.SetColumn(adapter,0);
            Grid.SetColumnSpan(adapter,Math.Max(1,strip.ColumnDefinitions.Count));
            Panel.SetZIndex(adapter,3);strip.Children.Add(adapter);
            // The x offsets are pixels from the strip's left edge. The help link passes null text
            // and keeps its original content.
            RestyleLink(settingsLink,"关于 / Language",326,123);
            RestyleLink(helpLink,null,463,63);
        }
        // Repaints image or solid backgrounds on at most the two nearest ancestors of the tree and
        // of the list.
        BrushParents(tree,Navy,2);
        BrushParents(list,Surface,2);
        list.Background=Surface;
        list.Foreground=Ink;
        list.BorderBrush=Line;
        list.BorderThickness=new Thickness(1);
        list.FontSize=12;
        // Overriding the system highlight keys in the list's own resources changes the
        // selected-row color only inside this list.
        list.Resources[SystemColors.HighlightBrushKey]=Pale;
        list.Resources[SystemColors.InactiveSelectionHighlightBrushKey]=Pale;
        Style headerStyle=new Style(typeof(GridViewColumnHeader));
        headerStyle.Setters.Add(new Setter(Control.BackgroundProperty,Pale));
        headerStyle.Setters.Add(new Setter(Control.ForegroundProperty,Ink));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8,7,8,7)));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty,FontWeights.SemiBold));
        // The header style is applied only when the list uses a GridView; other views keep their
        // default headers.
        if(list.View is GridView) ((GridView)list.View).ColumnHeaderContainerStyle=headerStyle;
        // These controls are recolored by setting their own properties by name. Set skips any
        // property a control type lacks, so a missing property is never an error.
        var legacyButtons=new[]{
            "ITB_Play","ITB_Stop","ITB_Update","Button_Projection","Button_Splicing","Button_Setting"};
        foreach(string name in legacyButtons) {
            FrameworkElement old=Field(window,name) as FrameworkElement;
            if(old==null) continue;
            // Only the play button gets a wider minimum size, four repainted ancestor levels and
            // the accent colors; the rest use the secondary colors.
            if(name=="ITB_Play"){BrushParents(old,Surface,4);old.MinWidth=92;}
            Brush background=name=="ITB_Play" ? Accent : Secondary;
            Set(old,"UpBackground",background);
            Set(old,"DownBackground",name=="ITB_Play" ? AccentHover : Navy);
            Set(old,"bBackground",background);
            Set(old,"titleColor",White);
            Border border=Field(old,"border") as Border;
            if(border!=null) border.CornerRadius=new CornerRadius(7);
        }
        // ApplySpaceWorkspace hides these same buttons behind replacements. Both methods start
        // timers that stop when the window closes.
        ApplySpaceWorkspace(window,tree,list);FollowSingleDevice(window,tree);
    }
    static Button BuildAdapterPicker(Window window) {
        // The button starts with empty content, and updateLabel fills it before the picker is
        // returned.
        Button picker=MakeButton("",HeaderText,HeaderButton,Paint("#374956"));
        picker.Width=207;picker.Height=24;picker.Margin=new Thickness(107,0,0,0);
        picker.HorizontalAlignment=HorizontalAlignment.Left;
        picker.VerticalAlignment=VerticalAlignment.Center;
        picker.FontSize=11;picker.ToolTip="选择用于搜索设备的网卡 / Network adapter";
        System.Windows.Automation.AutomationProperties.SetName(picker,"设备网卡 / Network adapter");
        StackPanel options=new StackPanel();
        Popup popup=new Popup{
            Placement=PlacementMode.Bottom,PlacementTarget=picker,VerticalOffset=5,
            AllowsTransparency=true,StaysOpen=false,
            Child=new Border{
                Background=Secondary,BorderBrush=Line,BorderThickness=new Thickness(1),
                CornerRadius=new CornerRadius(7),Padding=new Thickness(5),
                MinWidth=252,Child=options}
        };
        // Shows the label of the choice whose Address equals Lan.Selected. When no current choice
        // matches, it shows the raw selected value with an offline suffix.
        Action updateLabel=delegate {
            string selected=Lan.Selected;
            NetworkChoice current=Lan.Choices().FirstOrDefault(delegate(NetworkChoice x){return x.Address==selected;});
            picker.Content=(current==null ? selected+" · 离线" : current.Label)+"    ▾";
        };
        updateLabel();
        picker.Click+=delegate {
            // The option list is rebuilt on every click, so it reflects the choices at that
            // moment. The check mark prefix marks the currently selected address.
            options.Children.Clear();
            foreach(NetworkChoice choice in Lan.Choices()) {
                Button option=MakeButton((choice.Address==Lan.Selected ? "✓  " : "    ")+choice.Label,Ink,Secondary,Pale);
                option.Height=32;option.HorizontalContentAlignment=HorizontalAlignment.Left;
                // Each foreach iteration has its own choice variable in C# 5, so each option's
                // handler selects its own address. It then updates the label and closes the popup.
                option.Click+=delegate {
                    Lan.Select(choice.Address);updateLabel();popup.IsOpen=false;
                };
                options.Children.Add(option);
            }
            popup.IsOpen=true;
        };
        popup.PreviewKeyDown+=delegate(object sender,KeyEventArgs args) {
            // Escape closes the popup and returns keyboard focus to the picker; other keys pass
            // through.
            if(args.Key!=Key.Escape) return;
            popup.IsOpen=false;picker.Focus();
        };
        // An open popup is closed when its window closes.
        window.Closed+=delegate { popup.IsOpen=false; };
        return picker;
    }
    /// <summary>
    /// Returns a flat button used both for the picker and for the workspace actions.
    /// </summary>
    static Button MakeButton(string text,Brush foreground,Brush background,Brush hover) {
        Button button=new Button{
            Content=text,Foreground=foreground,Background=background,
            BorderThickness=new Thickness(0),Padding=new Thickness(10,0,10,0),
            Cursor=Cursors.Hand,HorizontalContentAlignment=HorizontalAlignment.Left
        };
        // Replaces the default chrome with a rounded Border named Frame whose Background and
        // Padding are bound to the button's own. The hover trigger targets Frame by name and shows
        // the hover brush while the pointer is over the button.
        ControlTemplate template=new ControlTemplate(typeof(Button));
        FrameworkElementFactory frame=new FrameworkElementFactory(typeof(Border),"Frame");
        frame.SetValue(Border.CornerRadiusProperty,new CornerRadius(5));
        frame.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Control.BackgroundProperty));
        frame.SetValue(Border.PaddingProperty,new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory content=new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty,new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        frame.AppendChild(content);template.VisualTree=frame;
        Trigger trigger=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
        trigger.Setters.Add(new Setter(Border.BackgroundProperty,hover,"Frame"));
        template.Triggers.Add(trigger);button.Template=template;return button;
    }
    /// <summary>
    /// Adds two labels that cannot be clicked and that span the window's root grid, positioned by
    /// margin next to the list. Nothing changes unless the list is inside that root grid.
    /// </summary>
    static void AddWorkspaceLabels(Window window,ListView list) {
        Grid root=window.Content as Grid;
        if(root==null || !Descendants(root).Contains(list)) return;
        TextBlock workspace=SectionLabel(LocalText(window,"设备控制","Device control"),Ink,13);
        TextBlock playlist=SectionLabel(LocalText(window,"播放列表","Playlist"),Muted,12);
        foreach(TextBlock label in new[]{workspace,playlist}) {
            Grid.SetRowSpan(label,Math.Max(1,root.RowDefinitions.Count));
            Grid.SetColumnSpan(label,Math.Max(1,root.ColumnDefinitions.Count));
            Panel.SetZIndex(label,2);root.Children.Add(label);
        }
        Action position=delegate {
            // Skipped until the list has been arranged with a nonzero width, because only then
            // does TranslatePoint give a real position.
            if(!list.IsArrangeValid || list.ActualWidth<=0) return;
            Point listPoint=list.TranslatePoint(new Point(0,0),root);
            Place(workspace,new Thickness(listPoint.X+4,40,0,0));
            // The playlist label sits 23 pixels above the list but never higher than 65. A list at
            // y=100 puts it at 77, and a list at y=80 clamps it to 65.
            Place(playlist,new Thickness(listPoint.X+4,Math.Max(65,listPoint.Y-23),0,0));
        };
        root.SizeChanged+=delegate { position(); };
        // Positions the labels once after loading, as well as on every later size change of the
        // root.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,position);
    }
    static void Place(TextBlock label,Thickness margin) {
        if(label.Margin!=margin) label.Margin=margin;
    }
    static TextBlock SectionLabel(string text,Brush foreground,double size) {
        return new TextBlock{Text=text,Foreground=foreground,FontSize=size,
            FontWeight=FontWeights.SemiBold,IsHitTestVisible=false,
            HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top};
    }
    /// <summary>
    /// Reads a public static Language field from type DRATARO.App in the window's assembly. The
    /// Chinese text is returned only when that field exists and its value starts with "zh" in any
    /// case. Otherwise, including when the value is null, the English text is returned.
    /// </summary>
    static string LocalText(Window window,string chinese,string english) {
        Type app=window.GetType().Assembly.GetType("DRATARO.App");
        FieldInfo language=app==null ? null : app.GetField("Language",BindingFlags.Public|BindingFlags.Static);
        return language!=null && ((string)language.GetValue(null)??"").StartsWith(
            "zh",StringComparison.OrdinalIgnoreCase) ? chinese : english;
    }
    /// <summary>
    /// Does nothing when the orgTree field or the static TcpHashMap dictionary cannot be found.
    /// </summary>
    static void FollowSingleDevice(Window window,FrameworkElement tree) {
        TreeView normalTree=Field(tree,"orgTree") as TreeView;
        Type udpType=window.GetType().Assembly.GetType("DRATARO.Connect.UdpServer");
        FieldInfo servers=udpType==null ? null : udpType.GetField("TcpHashMap",
            BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
        if(normalTree==null || servers==null) return;
        DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(450)};
        // candidate and consecutive persist across ticks. A key must be the only connected entry
        // on three ticks in a row, about 900 ms after it is first seen, before selection is
        // attempted.
        string candidate=null;int consecutive=0;
        timer.Tick+=delegate {
            IDictionary connected=servers.GetValue(null) as IDictionary;
            if(connected==null) return;
            string key=null;
            try {
                foreach(DictionaryEntry entry in connected) {
                    if(!Equals(Property(entry.Value,"IsConnect"),true)) continue;
                    // A second connected entry stops the timer for good. Automatic selection
                    // therefore only happens while exactly one device has been connected.
                    if(key!=null){timer.Stop();return;}
                    key=entry.Key as string;
                }
            } catch(InvalidOperationException) { return; }
            // With no connected entry, the streak resets, so a device that reconnects must again
            // be seen on three ticks.
            if(key==null) {candidate=null;consecutive=0;return;}
            if(key!=candidate){candidate=key;consecutive=0;}
            if(++consecutive<3) return;
            object selected=normalTree.SelectedItem;
            string selectedKey=Property(selected,"Key") as string;
            // An existing selection other than the root node stops the timer, so that selection is
            // never replaced.
            if(!string.IsNullOrEmpty(selectedKey)&&selectedKey!="root"){timer.Stop();return;}
            IDictionary nodes=Field(window,"treeMap") as IDictionary;
            object target=nodes==null ? null : nodes[key];
            // The timer keeps ticking while the key has no node in treeMap yet, or while its node
            // is not a leaf.
            if(target==null||!Equals(Property(target,"IsLeaf"),true)) return;
            Stack<object> chain=new Stack<object>();
            // Walks up Parent from the leaf until reaching a top-level item of the tree. Popping
            // the stack then yields the top-level item first and the leaf last.
            for(object cursor=target;cursor!=null;cursor=Property(cursor,"Parent")){
                chain.Push(cursor);if(normalTree.Items.Contains(cursor)) break;
            }
            // If the walk ran out of parents without meeting a top-level item, the path cannot be
            // followed and this tick is abandoned.
            if(chain.Count==0 || !normalTree.Items.Contains(chain.Peek())) return;
            ItemsControl parent=normalTree;
            while(chain.Count>0) {
                // A container exists only for a level that has been generated. A null container
                // ends this tick, and the expansion already done lets a later tick get further.
                TreeViewItem item=parent.ItemContainerGenerator.ContainerFromItem(chain.Pop()) as TreeViewItem;
                if(item==null) return;
                if(chain.Count==0) {
                    item.IsSelected=true;item.BringIntoView();
                    // The timer stops only when the selection has actually landed on the target;
                    // otherwise the next tick tries again.
                    if(object.ReferenceEquals(normalTree.SelectedItem,target)) timer.Stop();
                    break;
                }
                item.IsExpanded=true;parent=item;
            }
        };
        timer.Start();
        window.Closed+=delegate { timer.Stop(); };
    }
    /// <summary>
    /// Looks up a public instance property by name and falls back to an instance field of any
    /// visibility. A null instance gives null.
    /// </summary>
    static object Property(object instance,string name) {
        if(instance==null) return null;
        PropertyInfo property=instance.GetType().GetProperty(name);
        return property!=null ? property.GetValue(instance,null) : Field(instance,name);
    }
    static void PolishDialog(Window dialog) {
        if(ContainsBrand(dialog.Title)) dialog.Title=Rebrand(dialog.Title);
        dialog.FontFamily=new FontFamily("Segoe UI, Microsoft YaHei UI");
        ApplyAppIcon(dialog,null);
        TextBlock title=Field(dialog,"txtTitle") as TextBlock;
        if(title!=null) {
            title.FontWeight=FontWeights.SemiBold;
            // The about window is matched by its full type name, and its title and header text are
            // replaced outright rather than rebranded.
            if(dialog.GetType().FullName=="DRATARO.AboutWindow") {
                dialog.Title="VelraZo · 关于 / Language";
                title.Text="关于 / Language";
            }
        }
        // ToArray takes a snapshot of the lazy tree walk before any text changes. SetCurrentValue
        // keeps any existing binding on Text instead of replacing it with a local value.
        foreach(DependencyObject child in Descendants(dialog).ToArray()) {
            TextBlock text=child as TextBlock;
            if(text!=null&&ContainsBrand(text.Text)) text.SetCurrentValue(TextBlock.TextProperty,Rebrand(text.Text));
        }
    }
    static void ApplyAppIcon(Window window,TextBlock brand) {
        if(appIcon==null) {
            string path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"VelraZo.png");
            if(!File.Exists(path)) return;
            try {
                using(FileStream stream=File.OpenRead(path)) {
                    // OnLoad decodes the whole image before the stream is disposed. Freeze lets
                    // this one image be shared by every window.
                    appIcon=BitmapFrame.Create(stream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
                    appIcon.Freeze();
                }
            } catch(IOException) { return; }
            catch(NotSupportedException) { return; }
        }
        window.Icon=appIcon;
        if(brand==null) return;
        // For the main header, the text is replaced by the icon followed by the brand name, both
        // centered on the text baseline.
        brand.Inlines.Clear();
        brand.Inlines.Add(new InlineUIContainer(new Image{
            Source=appIcon,Width=17,Height=17,Margin=new Thickness(0,0,6,0)
        }){BaselineAlignment=BaselineAlignment.Center});
        brand.Inlines.Add(new Run("VelraZo") {BaselineAlignment=BaselineAlignment.Center});
    }
    /// <summary>
    /// Places the label by left margin inside a column span covering the whole parent grid, so x is
    /// measured in pixels from the grid's left edge whatever column the label had before.
    /// </summary>
    static void RestyleLink(Label label,string text,int x,int width) {
        if(label==null) return;
        if(text!=null) label.Content=text;
        label.Width=width;label.Height=28;
        label.Foreground=HeaderText;
        label.HorizontalAlignment=HorizontalAlignment.Left;
        label.VerticalAlignment=VerticalAlignment.Center;
        label.Margin=new Thickness(x,0,0,0);
        Grid root=VisualTreeHelper.GetParent(label) as Grid;
        if(root!=null) {
            Grid.SetColumn(label,0);
            Grid.SetColumnSpan(label,Math.Max(1,root.ColumnDefinitions.Count));
        }
    }
    static Grid CommonGrid(DependencyObject title,DependencyObject link) {
        // Returns the first Grid ancestor of title whose visual subtree contains link, or null.
        // Each step walks that grid's whole subtree again.
        for(DependencyObject parent=VisualTreeHelper.GetParent(title);parent!=null;parent=VisualTreeHelper.GetParent(parent))
            if(parent is Grid && Descendants(parent).Contains(link)) return (Grid)parent;
        return null;
    }
    /// <summary>
    /// Visits at most max ancestors, starting with the direct parent. Panels are repainted only
    /// when taller than 45 with an image or solid background, and borders only when they have an
    /// image background.
    /// </summary>
    static void BrushParents(DependencyObject child,Brush brush,int max) {
        for(DependencyObject parent=VisualTreeHelper.GetParent(child);parent!=null && max>0;
            parent=VisualTreeHelper.GetParent(parent),max--) {
            Panel panel=parent as Panel;
            // ActualHeight is only meaningful after layout, which has happened because Apply runs
            // on Loaded.
            if(panel!=null && panel.Background!=null && panel.ActualHeight>45 &&
                (panel.Background is ImageBrush || panel.Background is SolidColorBrush)) panel.Background=brush;
            Border border=parent as Border;
            if(border!=null && border.Background is ImageBrush) border.Background=brush;
        }
    }
    static Brush Paint(string color) {SolidColorBrush brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));brush.Freeze();return brush;}
    /// <summary>
    /// Reads an instance field of any visibility, or returns null when the type has no field of
    /// that name.
    /// </summary>
    static object Field(object instance,string name) {FieldInfo field=instance.GetType().GetField(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);return field==null?null:field.GetValue(instance);}
    /// <summary>
    /// Assigns a public property by name and does nothing when the type has no such property.
    /// </summary>
    static void Set(object instance,string name,object value) {PropertyInfo property=instance.GetType().GetProperty(name);if(property!=null) property.SetValue(instance,value,null);}

    /// <summary>
    /// Pairs an original control and its click handler, both found by name, with the replacement
    /// button that stands in for it.
    /// </summary>
    sealed class SpaceAction {
        public string Name,Symbol,Handler;
        public FrameworkElement Legacy;
        public MethodInfo Method;
        public Button Button;
    }
    /// <summary>
    /// Draws a radial glow and a fan of ellipses around a point at 59% of the width and 52% of the
    /// height, scaled to the element's size.
    /// </summary>
    sealed class SpaceArtwork : FrameworkElement {
        protected override void OnRender(DrawingContext dc) {
            double width=ActualWidth,height=ActualHeight;
            if(width<=0 || height<=0) return;
            Rect bounds=new Rect(0,0,width,height);
            Point core=new Point(width*0.59,height*0.52);
            RadialGradientBrush aura=new RadialGradientBrush(
                (Color)ColorConverter.ConvertFromString("#992469BA"),Colors.Transparent);
            aura.Center=new Point(0.6,0.5);aura.GradientOrigin=aura.Center;
            aura.RadiusX=0.54;aura.RadiusY=0.72;
            dc.DrawRectangle(aura,null,bounds);
            // Angles run from -19 to 17 degrees in 6-degree steps. Horizontal radii grow from 0.17
            // to 0.278 of the width, and only the middle ellipse (i=3) uses the brighter pen.
            for(int i=0;i<7;i++) {
                dc.PushTransform(new RotateTransform(-19+i*6,core.X,core.Y));
                dc.DrawEllipse(null,new Pen(Paint(i==3?"#A57EC6FF":"#526A9ADF"),1),
                    core,width*(0.17+i*0.018),height*(0.21+i*0.031));
                dc.Pop();
            }
        }
    }
    static void ApplySpaceWorkspace(Window window,FrameworkElement tree,ListView list) {
        Grid root=window.Content as Grid;
        if(root==null) return;
        SpaceAction[] specs={
            new SpaceAction{Name="ITB_Play",Symbol="▶",Handler="ITB_Play_ClickEvent"},
            new SpaceAction{Name="ITB_Stop",Symbol="■",Handler="ITB_Stop_ClickEvent"},
            new SpaceAction{Name="ITB_Update",Symbol="↑",Handler="ImageTextButton_ClickEvent_Upload"},
            new SpaceAction{Name="Button_Projection",Symbol="▣",Handler="Click_Projection"},
            new SpaceAction{Name="Button_Splicing",Symbol="⊞",Handler="Click_Splicing"},
            new SpaceAction{Name="Button_Setting",Symbol="⚙",Handler="Click_Setting"}
        };
        foreach(SpaceAction spec in specs) {
            spec.Legacy=Field(window,spec.Name) as FrameworkElement;
            spec.Method=window.GetType().GetMethod(spec.Handler,BindingFlags.Instance|BindingFlags.NonPublic);
        }
        // All six controls and handlers must exist. If any is missing nothing is changed, so the
        // original buttons stay visible and usable.
        if(specs.Any(spec=>spec.Legacy==null || spec.Method==null)) return;

        // Because the canvas has no background, it takes clicks only where its buttons lie;
        // everywhere else, input reaches the controls beneath it.
        Canvas layout=new Canvas{IsHitTestVisible=true,Focusable=false};
        Grid.SetRowSpan(layout,Math.Max(1,root.RowDefinitions.Count));
        Grid.SetColumnSpan(layout,Math.Max(1,root.ColumnDefinitions.Count));
        Panel.SetZIndex(layout,1);root.Children.Add(layout);
        UIElement legacyTip=Field(window,"TipBox") as UIElement;
        if(legacyTip!=null) {
            // While the TipBox element is visible, the overlay is hidden but keeps its layout. The
            // check runs now and again on every visibility change.
            Action syncTipLayer=delegate { layout.Visibility=legacyTip.IsVisible?Visibility.Hidden:Visibility.Visible; };
            legacyTip.IsVisibleChanged+=delegate { syncTipLayer(); };
            syncTipLayer();
        }
        root.Background=Surface;
        TextBlock media=new TextBlock{Foreground=Ink,FontSize=27,FontWeight=FontWeights.SemiBold,
            TextTrimming=TextTrimming.CharacterEllipsis,IsHitTestVisible=false};
        TextBlock status=new TextBlock{Foreground=Accent,FontSize=11,IsHitTestVisible=false};
        TextBlock detail=new TextBlock{Foreground=Muted,FontSize=11,IsHitTestVisible=false};
        Grid artworkClip=new Grid{ClipToBounds=true,IsHitTestVisible=false};
        SpaceArtwork artwork=new SpaceArtwork{
            HorizontalAlignment=HorizontalAlignment.Right,Width=420,IsHitTestVisible=false};
        artworkClip.Children.Add(artwork);
        Border stage=new Border{CornerRadius=new CornerRadius(12),
            BorderBrush=Paint("#2C4161"),BorderThickness=new Thickness(1),
            Background=Paint("#0A1326"),Child=artworkClip,IsHitTestVisible=false};
        layout.Children.Add(stage);layout.Children.Add(status);layout.Children.Add(media);layout.Children.Add(detail);

        Type serverType=window.GetType().Assembly.GetType("DRATARO.Connect.UdpServer");
        FieldInfo serverField=serverType==null ? null : serverType.GetField(
            "TcpHashMap",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
        foreach(SpaceAction spec in specs) {
            bool emphasized=spec.Name=="ITB_Play";
            spec.Button=MakeButton("",
                emphasized?Navy:Ink,
                emphasized?Accent:Secondary,
                emphasized?AccentHover:Pale);
            spec.Button.HorizontalContentAlignment=HorizontalAlignment.Center;
            spec.Button.Height=emphasized?34:29;
            spec.Button.FontSize=emphasized?13:12;
            spec.Button.FontWeight=emphasized?FontWeights.SemiBold:FontWeights.Normal;
            spec.Button.Click+=delegate {
                // Every action except upload shows a notice instead of running when no device
                // reports as connected.
                if(spec.Name!="ITB_Update") {
                    IDictionary connected=serverField==null?null:serverField.GetValue(null) as IDictionary;
                    if(OnlineCount(connected)==0){ShowOfflineNotice(window);return;}
                }
                // Calls the original handler with the hidden control as sender and a synthetic
                // left-button event. Each handler must therefore take an object and a
                // MouseButtonEventArgs.
                spec.Method.Invoke(window,new object[]{spec.Legacy,
                new MouseButtonEventArgs(
                        Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left)});
            };
            layout.Children.Add(spec.Button);
            // The originals stay in the layout but become invisible and cannot be clicked. refresh
            // still reads their IsEnabled, IsVisible and Title to drive the new buttons.
            spec.Legacy.Opacity=0;spec.Legacy.IsHitTestVisible=false;spec.Legacy.Focusable=false;
        }
        for(int i=1;i<=6;i++) {
            Grid column=Field(window,"column"+i) as Grid;
            if(column!=null) column.Background=Pale;
        }
        Thickness listMargin=list.Margin;
        // Moves the list down 23 pixels to make room for the playlist label, which arrange places
        // 21 pixels above the list's top.
        list.Margin=new Thickness(listMargin.Left,listMargin.Top+23,listMargin.Right,listMargin.Bottom);
        ThemeList(list);
        TreeView normalTree=Field(tree,"orgTree") as TreeView;
        if(normalTree!=null) {
            normalTree.Background=Brushes.Transparent;
            normalTree.Resources[SystemColors.HighlightBrushKey]=Paint("#1D3950");
        }
        TextBlock playlist=SectionLabel(LocalText(window,"播放列表","Playlist"),Muted,12);
        layout.Children.Add(playlist);

        // LayoutUpdated fires after every layout pass. SetLocation and SetSize assign only changed
        // values, so repeated calls settle instead of causing layout after layout.
        Action arrange=delegate {
            if(!list.IsArrangeValid || list.ActualWidth<100) return;
            Point point=list.TranslatePoint(new Point(0,0),root);
            // txtTitle always exists here, because Apply returns before calling this method when
            // it is missing.
            Point title=((FrameworkElement)Field(window,"txtTitle")).TranslatePoint(new Point(0,0),root);
            double y=Math.Max(39,title.Y+22);
            double width=Math.Min(list.ActualWidth,root.ActualWidth-point.X-5);
            // For example, a title at y=10 gives y=max(39,32)=39. A list at y=300 then gives a
            // height of max(90,300-39-62)=199, which counts as a roomy stage.
            double height=Math.Max(90,point.Y-y-62);
            double x=point.X;
            SetSize(stage,width,height);SetLocation(stage,x,y);
            status.Visibility=Visibility.Visible;
            media.MaxWidth=Math.Max(120,width*0.58);
            // Stages shorter than 110 pixels use the smaller title font, and stages under 126
            // pixels hide the detail line and move status and title up.
            double mediaSize=height<110 ? 19 : 27;
            if(media.FontSize!=mediaSize) media.FontSize=mediaSize;
            bool roomyStage=height>=126;
            SetLocation(status,x+19,y+(roomyStage?12:7));
            SetLocation(media,x+19,y+(roomyStage?29:21));
            detail.Visibility=roomyStage?Visibility.Visible:Visibility.Collapsed;
            SetLocation(detail,x+20,y+62);
            SetLocation(specs[0].Button,x+18,y+height-41);
            SetLocation(specs[1].Button,x+121,y+height-39);
            SetSize(specs[0].Button,94,34);SetSize(specs[1].Button,76,30);
            // With a width of 400, the action width is (400-24)/4=94, within the 70 to 112 clamp.
            // The four remaining buttons sit below the stage, each 6 pixels apart.
            double actionWidth=Math.Min(112,Math.Max(70,(width-24)/4));
            for(int i=2;i<specs.Length;i++) {
                SetSize(specs[i].Button,actionWidth,28);
                SetLocation(specs[i].Button,x+(i-2)*(actionWidth+6),y+height+7);
            }
            SetLocation(playlist,x+3,point.Y-21);
        };
        window.LayoutUpdated+=delegate { arrange(); };
        Action refresh=delegate {
            IDictionary nodes=Field(window,"treeMap") as IDictionary;
            string key=Field(window,"selectKey") as string;
            object node=(nodes!=null && !string.IsNullOrEmpty(key)) ? nodes[key] : null;
            object allDevices=Field(window,"root");
            IDictionary connected=serverField==null?null:serverField.GetValue(null) as IDictionary;
            int total=OnlineCount(connected);
            if(allDevices!=null) {
                // The root node's name gets the current online count and is written only when it
                // differs.
                string label=LocalText(window,"所有设备 · 共 "+total+" 台","All devices · "+total);
                if(!Equals(Property(allDevices,"Name"),label)) Set(allDevices,"Name",label);
            }
            string mac=Field(window,"selectMac") as string;
            object connection=!(string.IsNullOrEmpty(mac) || connected==null) ? connected[mac] : null;
            int playback=Property(connection,"PlayControl") is int
                ? (int)Property(connection,"PlayControl") : 0;
            // The last three decimal digits of PlayControl are read as a one-based list index. For
            // example, 2003 gives 3, the third item. A value of 0 or an index past the list gives
            // no live file.
            int selectedFile=playback%1000;
            object live=selectedFile>0 && selectedFile<=list.Items.Count
                ? list.Items[selectedFile-1] : null;
            // The shown file falls back from the live one to the selected row, then to the first
            // row, and is null only for an empty list.
            object activeFile=live ?? list.SelectedItem ?? (list.Items.Count>0 ? list.Items[0] : null);
            status.Text=total==0 ? LocalText(window,"○ 未连接","○ Disconnected")
                : live==null ? LocalText(window,"● 待机","● Standby")
                : LocalText(window,"● 正在播放","● Playing");
            media.Text=Property(activeFile,"FileName") as string ??
                (total==0 ? LocalText(window,"等待设备","Waiting for devices")
                          : LocalText(window,"准备播放","Ready to play"));
            detail.Text=(Property(node,"Name") as string ?? "")+
                        (activeFile==null ? "" : "  ·  "+Property(activeFile,"Duration"));
            for(int i=0;i<specs.Length;i++) {
                SpaceAction spec=specs[i];
                string title=Property(spec.Legacy,"Title") as string ?? "";
                string label=spec.Symbol+"  "+title;
                if(!Equals(spec.Button.Content,label)) spec.Button.Content=label;
                spec.Button.ToolTip=title;
                bool enabled=spec.Legacy.IsEnabled;
                if(i<2) {
                    UIElement shade=Field(window,i==0 ? "Play_Shade" : "Stop_Shade") as UIElement;
                    // The play and stop buttons are also disabled while their Play_Shade or
                    // Stop_Shade element is visible.
                    enabled &= shade==null || shade.Visibility!=Visibility.Visible;
                }
                // Index 4 is the splicing action. It needs devices online and a selected key
                // starting with "group_" whose node is not a leaf.
                if(i==4) enabled &= total>0
                    && key!=null && key.StartsWith("group_",StringComparison.Ordinal)
                    && Equals(Property(node,"IsLeaf"),false);
                spec.Button.IsEnabled=enabled;
                spec.Button.Opacity=enabled ? 1 : 0.48;
                // Hidden rather than Collapsed keeps each button in place when its original is not
                // visible.
                spec.Button.Visibility=spec.Legacy.IsVisible ? Visibility.Visible : Visibility.Hidden;
            }
            // Rows with a near-black ContentColor are switched to Ink so they stay readable on the
            // dark surface.
            foreach(object item in list.Items) {
                SolidColorBrush content=Property(item,"ContentColor") as SolidColorBrush;
                if(content!=null && IsNearBlack(content.Color)) Set(item,"ContentColor",Ink);
            }
        };
        DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(350)};
        timer.Tick+=delegate { refresh(); };
        timer.Start();window.Closed+=delegate { timer.Stop(); };
        // refresh runs at once so the overlay has content before the first tick.
        refresh();
    }
    static int OnlineCount(IDictionary devices) {
        if(devices==null) return 0;
        int count=0;
        try {
            foreach(DictionaryEntry entry in devices)
                if(Equals(Property(entry.Value,"IsConnect"),true)) count++;
        } catch(InvalidOperationException) { return devices.Count; }
        return count;
    }
    static void ShowOfflineNotice(Window owner) {
        // A string resource named no_device, found from the owner, takes precedence over the
        // built-in message.
        string resource=owner.TryFindResource("no_device") as string;
        string message=resource ?? LocalText(owner,"没有连接的设备。请先连接设备热点或局域网。",
            "No device is connected.");
        MessageBox.Show(owner,
            message,
            "VelraZo",MessageBoxButton.OK,MessageBoxImage.Information);
    }
    static void SetLocation(UIElement element,double left,double top) {
        if(!Canvas.GetLeft(element).Equals(left)) Canvas.SetLeft(element,left);
        if(!Canvas.GetTop(element).Equals(top)) Canvas.SetTop(element,top);
    }
    static void SetSize(FrameworkElement element,double width,double height) {
        if(!element.Width.Equals(width)) element.Width=width;
        if(!element.Height.Equals(height)) element.Height=height;
    }
    static void ThemeList(ListView list) {
        // Based on the existing container style so that style's other setters are kept.
        Style style=new Style(typeof(ListViewItem),list.ItemContainerStyle);
        style.Setters.Add(new Setter(Control.ForegroundProperty,Ink));
        style.Setters.Add(new Setter(Control.BackgroundProperty,Surface));
        // Replaces the row template with a Border named RowFill holding a GridViewRowPresenter
        // bound to the ancestor ListView's columns.
        ControlTemplate template=new ControlTemplate(typeof(ListViewItem));
        var fill=new FrameworkElementFactory(typeof(Border),"RowFill");
        fill.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Control.BackgroundProperty));
        fill.SetValue(Border.BorderBrushProperty,Line);
        fill.SetValue(Border.BorderThicknessProperty,new Thickness(0,0,0,1));
        var row=new FrameworkElementFactory(typeof(GridViewRowPresenter));
        row.SetValue(GridViewRowPresenter.ContentProperty,new TemplateBindingExtension(ContentControl.ContentProperty));
        row.SetBinding(GridViewRowPresenterBase.ColumnsProperty,
            new Binding("View.Columns"){RelativeSource=new RelativeSource(RelativeSourceMode.FindAncestor,typeof(ListView),1)});
        row.SetValue(FrameworkElement.MarginProperty,new Thickness(0,3,0,3));
        fill.AppendChild(row);template.VisualTree=fill;
        Trigger selected=new Trigger{Property=ListBoxItem.IsSelectedProperty,Value=true};
        selected.Setters.Add(new Setter(Border.BackgroundProperty,Paint("#182840"),"RowFill"));
        template.Triggers.Add(selected);
        Trigger hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
        hover.Setters.Add(new Setter(Border.BackgroundProperty,Secondary,"RowFill"));
        // The hover trigger is inserted first, so the selected trigger, which comes later, wins
        // when a selected row is hovered.
        template.Triggers.Insert(0,hover);
        style.Setters.Add(new Setter(Control.TemplateProperty,template));
        list.ItemContainerStyle=style;
    }
    static bool IsNearBlack(Color color) {
        // For example, an opaque color with red, green and blue each below 50 counts as near
        // black, but any alpha of 220 or less does not.
        return color.A>220 && color.R<50 && color.G<50 && color.B<50;
    }
    /// <summary>
    /// A lazy depth-first walk in pre-order that yields each element before its own children. Every
    /// level of depth adds one nested iterator.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject root) {
        int count=VisualTreeHelper.GetChildrenCount(root);
        for(int i=0;i<count;i++) {
            DependencyObject child=VisualTreeHelper.GetChild(root,i);
            yield return child;
            foreach(DependencyObject grandchild in Descendants(child)) yield return grandchild;
        }
    }
}
}
