/*
 * Builds a scrollable window of sample controls entirely in code, so the Rentaro styles can be
 * checked in isolation. It shows buttons in each style plus disabled and loading variants, and
 * text boxes in normal, error and read-only states. It also shows other inputs, chips, an avatar,
 * static cards and the two card templates filled with sample data. Nothing is bound to services.
 * When a capture folder is given, the window saves a screenshot of itself once loaded and then
 * closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Rentaro.Wpf;

internal sealed class DesignGallery:Window{
 /// <summary>
 /// A null capture leaves the window open for viewing; any other value is used as the directory
 /// path for the screenshot.
 /// </summary>
 public DesignGallery(string? capture=null){
  Title="Rentaro · Design gallery · isolated samples";Width=1120;Height=820;RentaroDesign.Apply(this);
  // Both URIs are built from the name of the assembly that contains ProfileWindow. FindResource
  // below looks up the chip style and card templates in this window's resources and throws if a
  // key cannot be found.
  Resources.MergedDictionaries.Add(new(){Source=new Uri("/"+typeof(ProfileWindow).Assembly.GetName().Name+";component/Themes/Rentaro/ProfileControls.xaml",UriKind.Relative)});
  Resources.MergedDictionaries.Add(new(){Source=new Uri("/"+typeof(ProfileWindow).Assembly.GetName().Name+";component/Themes/Rentaro/GalleryCards.xaml",UriKind.Relative)});
  var c=new StackPanel{Margin=new(24)};Content=new ScrollViewer{Content=c,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  c.Children.Add(new TextBlock{Text="Rentaro / компоненты",FontSize=28,FontWeight=FontWeights.SemiBold});
  c.Children.Add(new TextBlock{Text="Изолированные состояния. Демонстрационные карточки не подключены к сервисам.",Margin=new(0,8,0,20)});
  var row=new WrapPanel();c.Children.Add(row);
  // Each name becomes a style key with the "Rentaro." prefix, e.g. "Ghost" looks up
  // "Rentaro.Ghost".
  foreach(var s in new[]{"Primary","Secondary","Ghost","Danger"})row.Children.Add(new Button{Content=s,Style=RentaroDesign.Style("Rentaro."+s),Margin=new(0,0,12,12)});
  // This sample carries both the disabled state and the attached Loading flag at once.
  var loading=new Button{Content=UiText.Translate("Сохраняем…"),Style=RentaroDesign.Style("Rentaro.Primary"),IsEnabled=false,Margin=new(0,0,12,12)};DesignState.SetLoading(loading,true);row.Children.Add(loading);
  row.Children.Add(new Button{Content="Недоступно",Style=RentaroDesign.Style("Rentaro.Secondary"),IsEnabled=false});
  var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});c.Children.Add(grid);
  var left=new StackPanel{Margin=new(0,0,24,0)};var right=new StackPanel();Grid.SetColumn(right,1);grid.Children.Add(left);grid.Children.Add(right);
  foreach(var s in new[]{"Обычное поле","Ошибка · текст сохранён","Read-only"}){
   // Only the "Read-only" label makes the box read-only, and only the label starting with the
   // error word sets the Error flag. The three passes therefore give one plain field, one error
   // field and one read-only field.
   left.Children.Add(ProfileVisuals.FieldLabel(s));var t=new TextBox{Text="Ім’я / Кириллица / Long Latin display name",IsReadOnly=s=="Read-only"};DesignState.SetError(t,s.StartsWith("Ошибка"));left.Children.Add(t);
   // Only the error field gets a danger-coloured message beneath it.
   if(s.StartsWith("Ошибка"))left.Children.Add(new TextBlock{Text="! Не удалось сохранить. Повторите попытку.",Foreground=RentaroDesign.Brush("Status.Danger"),TextWrapping=TextWrapping.Wrap});
  }
  left.Children.Add(new ComboBox{ItemsSource=new[]{"Русский","Українська","English"},SelectedIndex=0,Margin=new(0,16,0,16)});
  left.Children.Add(new CheckBox{Content="Выбрано",IsChecked=true});
  left.Children.Add(new Slider{Minimum=0,Maximum=100,Value=50,Margin=new(0,16,0,16)});
  // A chip starts checked when its text begins with the selected-tag prefix, so the first chip is
  // on and the second is off.
  var chips=new WrapPanel();foreach(var chip in new[]{"Выбранный тег","Обычный тег"})chips.Children.Add(new System.Windows.Controls.Primitives.ToggleButton{Content=chip,IsChecked=chip.StartsWith("Выбран"),Style=(Style)FindResource("ProfileChip")});left.Children.Add(chips);
  // The avatar is given an Image with no source and a single letter.
  right.Children.Add(ProfileVisuals.FieldLabel("Без изображения"));right.Children.Add(ProfileVisuals.Avatar(new System.Windows.Controls.Image(),"М",72));right.Children.Add(ProfileVisuals.SteamLabel("Steam · не подключён"));
  // Each tuple supplies a title and body text, which are shown as a rounded, elevated card in the
  // right column.
  foreach(var s in new[]{("Пустое состояние","Друзей пока нет. Добавьте друга по нику."),("GameCard · sample","Абстрактная игра · только образец компонента"),("TeammateCard · sample","Свободно 2 места · нет реального объявления"),("Ошибка","! Соединение прервано. Повторить")}){
   var p=new StackPanel();p.Children.Add(new TextBlock{Text=s.Item1,FontWeight=FontWeights.SemiBold});p.Children.Add(new TextBlock{Text=s.Item2,TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,0)});right.Children.Add(new Border{Child=p,Padding=new(16),Margin=new(0,16,0,0),CornerRadius=new(14),Background=RentaroDesign.Brush("Surface.Elevated")});
  }
  // Each template key also labels its sample; the anonymous object supplies Title and Detail
  // properties for the template to use.
  foreach(var kind in new[]{"GameCard","TeammateCard"})c.Children.Add(new ContentControl{Content=new{Title=kind+" · sample",Detail="Изолированный образец, реальных объявлений нет."},ContentTemplate=(DataTemplate)FindResource(kind),Margin=new(0,16,0,0)});
  // Awaiting an ApplicationIdle dispatcher turn lets queued work at higher priority, such as
  // layout and rendering, run first, so the screenshot shows the finished window. CreateDirectory
  // does nothing when the folder already exists.
  if(capture!=null)Loaded+=async(_,_)=>{await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);Directory.CreateDirectory(capture);MainWindow.Capture(this,Path.Combine(capture,"gallery.png"));Close();};
 }
}
