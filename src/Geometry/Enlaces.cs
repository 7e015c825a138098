/*
 * Shows a modal WPF window where the user tunes how a floor's points are grouped into circuits,
 * and returns the chosen PlanOptions, or null when the window closes without accepting.
 * ShowPlannerDialog builds the layout through ControlFactory, seeds every control from the last
 * saved PlanOptions and keeps each control in a DialogState. Every control change calls
 * DialogState.Recalculate, which runs Recompute once construction ends: it calls the caller's
 * grouping function, then refreshes the counters, the circuit list and the plan drawing.
 * WireRouter turns a circuit's outlet indices into canvas points while drawing. Accepting rebuilds
 * the options from the controls, saves them and closes the window with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Geometry;
/// <summary>
/// The options read from the controls, saved on accept and loaded again to seed the next dialog;
/// the initializers are the values an instance has when nothing sets them.
/// </summary>
internal sealed class PlanOptions{
public bool Rehacer{get;set;}
public string Tablero{get;set;}=Resources.Messages.bu();
public int MaxLuz{get;set;}=12;
public int MaxToma{get;set;}=10;
public bool PorAmbiente{get;set;}=true;
public bool Colorear{get;set;}=true;
public bool Cableado{get;set;}=true;}
/// <summary>
/// A point on the plan; its position in the outlets list given to the dialog is the number that
/// Circuit.Indices refers to.
/// </summary>
internal sealed class Outlet{
public double PositionX{get;set;}
public double PositionY{get;set;}
public bool EsLuz{get;set;}}
/// <summary>
/// One group produced by the grouping function; Indices are positions in the dialog's outlet list,
/// resolved through WireRouter.GetPoint, so an index outside that list throws while drawing.
/// </summary>
internal sealed class Circuit{
public bool EsLuz{get;set;}
public List<int> Indices{get;set;}=new List<int>();
public string Ambientes{get;set;}=Resources.Messages.bu();}
/// <summary>
/// Nombre fills the board combo box and is compared by plain string equality to find the board
/// drawn on the plan.
/// </summary>
internal sealed class Board{
public string Nombre{get;set;}=Resources.Messages.bu();
public double PositionX{get;set;}
public double PositionY{get;set;}}
internal static class PlannerDialog{
/// <summary>
/// The result is non-null only after Accept, because resultado is set only there and ShowDialog
/// must return true; group is called again with fresh options on every control change.
/// </summary>
public static PlanOptions ShowPlannerDialog(nint owner,string subtitle,List<RoomPlanData>rooms,List<Outlet>outlets,List<Board>boards,Func<PlanOptions,List<Circuit>>group){
var state=new DialogState{ambientes=rooms,salidas=outlets,tableros=boards,agrupar=group};
// These saved values seed every control built below, so the dialog reopens with the last accepted
// choices.
PlanOptions saved=ControlFactory.LoadSetting<PlanOptions>(Resources.Messages.jQ());
state.Window=ControlFactory.CreateOwnedWindow(Resources.Messages.ei(),1340,840,owner);
var root=new Grid();
root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
root.RowDefinitions.Add(new RowDefinition());
root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
state.Window.Content=root;
// A no-op at first, so any Recalculate call made while the controls are still being built does
// nothing; Recompute reads fields such as lienzo, lista and aceptar that are assigned only further
// down.
state.recalcular=()=>{};
var (header,summary,extra)=ControlFactory.CreateHeaderRow(state.Window,Resources.Messages.ei(),subtitle);
extra.Visibility=Visibility.Collapsed;
state.CircuitCountText=ControlFactory.AddLabeledValue(state.Window,summary,Resources.Messages.aOj(),null);
state.LightCountText=ControlFactory.AddLabeledValue(state.Window,summary,Resources.Messages.aOK(),ControlFactory.ColorLuz);
state.OutletCountText=ControlFactory.AddLabeledValue(state.Window,summary,Resources.Messages.aOk(),ControlFactory.ColorToma);
root.Children.Add(header);
var (tabs,plot)=ControlFactory.CreateSidePanel(state.Window,root,1);
var groupingTab=ControlFactory.AddTab(tabs,Resources.Messages.aOj());
var (boardBlock,_,boardBody)=ControlFactory.CreateCheckBlock(state.Window,Resources.Messages.aOL(),Resources.Messages.aOl(),null,null);
var boardNames=state.tableros.Select(b=>b.Nombre).ToList();
// IndexOf gives -1 when the saved board name is not among the current boards, and Math.Max turns
// that into the first board.
state.lTab=ControlFactory.CreateComboBox(boardNames,Math.Max(0,boardNames.IndexOf(saved.Tablero)),state.Recalculate);
boardBody.Children.Add(ControlFactory.CreateLabeledRow(state.Window,Resources.Messages.aOL(),state.lTab,96));
groupingTab.Children.Add(boardBlock);
var (limitBlock,_,limitBody)=ControlFactory.CreateCheckBlock(state.Window,Resources.Messages.aOM(),Resources.Messages.aOm(),null,null);
var (lightInput,lightValue)=ControlFactory.CreateNumericInput(state.Window,saved.MaxLuz,1,1,40,Resources.Messages.jp(),state.Recalculate,Resources.Messages.Hp());
state.maxLuz=lightValue;
limitBody.Children.Add(ControlFactory.CreateLabeledRow(state.Window,Resources.Messages.aOK(),lightInput,110));
var (outletInput,outletValue)=ControlFactory.CreateNumericInput(state.Window,saved.MaxToma,1,1,40,Resources.Messages.jp(),state.Recalculate,Resources.Messages.Hp());
state.maxToma=outletValue;
limitBody.Children.Add(ControlFactory.CreateLabeledRow(state.Window,Resources.Messages.aOk(),outletInput,110));
state.rMax=ControlFactory.AddStatusNote(state.Window,limitBody);
groupingTab.Children.Add(limitBlock);
var (ambientBlock,ambientCheck,_)=ControlFactory.CreateCheckBlock(state.Window,Resources.Messages.aON(),Resources.Messages.aOn(),saved.PorAmbiente,state.Recalculate);
state.AmbientCheck=ambientCheck;
groupingTab.Children.Add(ambientBlock);
var displayTab=ControlFactory.AddTab(tabs,Resources.Messages.aOO());
var (displayBlock,_,displayBody)=ControlFactory.CreateCheckBlock(state.Window,Resources.Messages.aOo(),Resources.Messages.aOP(),null,null);
var (colorRow,colorCheck)=ControlFactory.CreateCheckRow(state.Window,Resources.Messages.aOp(),saved.Colorear,Resources.Messages.aOQ(),state.Recalculate);
state.cbCol=colorCheck;
var (wiringRow,wiringCheck)=ControlFactory.CreateCheckRow(state.Window,Resources.Messages.aOq(),saved.Cableado,Resources.Messages.aOR(),state.Recalculate);
state.WiringCheck=wiringCheck;
displayBody.Children.Add(colorRow);
displayBody.Children.Add(wiringRow);
displayTab.Children.Add(displayBlock);
var redoTab=ControlFactory.AddTab(tabs,Resources.Messages.aOr());
var (redoBlock,_,redoBody)=ControlFactory.CreateCheckBlock(state.Window,Resources.Messages.aOS(),Resources.Messages.bu(),null,null);
var (redoRow,redoCheck)=ControlFactory.CreateCheckRow(state.Window,Resources.Messages.aOs(),saved.Rehacer,Resources.Messages.aOT(),state.Recalculate);
state.RedoCheck=redoCheck;
redoBody.Children.Add(redoRow);
redoTab.Children.Add(redoBlock);
// Five rows: the view bar, the canvas, the list bar, the scrolling circuit list and the footer;
// the two star rows share the leftover height in a 3 to 1.4 ratio.
plot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
plot.RowDefinitions.Add(new RowDefinition{Height=new GridLength(3,GridUnitType.Star)});
plot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
plot.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1.4,GridUnitType.Star)});
plot.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
var (viewBar,viewBody)=ControlFactory.CreateSectionBar(state.Window,Resources.Messages.aOO(),false);
// This check starts checked every time and is not part of PlanOptions, so it only affects the
// drawing.
var (routesRow,routesCheck)=ControlFactory.CreateCheckRow(state.Window,Resources.Messages.WY(),true,null,state.Recalculate);
state.ShowRoutesCheck=routesCheck;
((FrameworkElement)routesRow).Margin=new Thickness(0);
viewBody.Children.Add(routesRow);
plot.Children.Add(viewBar);
state.lienzo=ControlFactory.CreatePlotCanvas(state.Window,plot,1);
var listBar=ControlFactory.CreateSectionBar(state.Window,Resources.Messages.aOj(),true).Item1;
Grid.SetRow(listBar,2);
plot.Children.Add(listBar);
state.lista=new StackPanel{Margin=new Thickness(16,8,16,8)};
var scroller=new ScrollViewer{Content=state.lista,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
Grid.SetRow(scroller,3);
plot.Children.Add(scroller);
var footer=new Border{Padding=new Thickness(16,9,16,9),Background=ControlFactory.ThemeBrush(state.Window,Resources.Messages.aOt()),BorderBrush=ControlFactory.ThemeBrush(state.Window,Resources.Messages.aAO()),BorderThickness=new Thickness(0,1,0,0)};
state.piePlanta=ControlFactory.CreateTextBlock(state.Window,Resources.Messages.bu(),Resources.Messages.aOU());
state.piePlanta.FontSize=11;
state.piePlanta.Foreground=ControlFactory.ThemeBrush(state.Window,Resources.Messages.xb());
footer.Child=state.piePlanta;
Grid.SetRow(footer,4);
plot.Children.Add(footer);
var (statusBar,dot,status,accept)=ControlFactory.CreateStatusFooter(state.Window,Resources.Messages.aOu());
state.punto=dot;
state.estado=status;
state.aceptar=accept;
Grid.SetRow(statusBar,2);
root.Children.Add(statusBar);
// Starting empty lets a SizeChanged redraw before the first Recompute draw rooms and points
// without circuits.
state.ultimo=new List<Circuit>();
state.carbon=ControlFactory.ThemeBrush(state.Window,Resources.Messages.ajJ());
state.apagado=ControlFactory.ToSolidBrush(Color.FromRgb(106,106,106),255);
// From here on every Recalculate call runs Recompute.
state.recalcular=state.Recompute;
state.lienzo.SizeChanged+=state.OnCanvasSizeChanged;
// The first grouping runs on Loaded, when the canvas has a real size for Redraw.
state.Window.Loaded+=state.OnLoaded;
state.resultado=null;
state.aceptar.Click+=state.OnAcceptClicked;
// ShowDialog returns a nullable bool; closing the window any other way than Accept gives null
// here.
return state.Window.ShowDialog()is true?state.resultado:null;}
/// <summary>
/// Shared state for the handlers: the input data, the controls they read or update, and ultimo, the
/// circuits from the latest grouping.
/// </summary>
private sealed class DialogState{
public System.Action recalcular;
public System.Windows.Controls.ComboBox lTab;
public Func<double>maxLuz;
public Func<double>maxToma;
public System.Windows.Controls.CheckBox AmbientCheck;
public System.Windows.Controls.CheckBox cbCol;
public System.Windows.Controls.CheckBox WiringCheck;
public System.Windows.Controls.CheckBox RedoCheck;
public System.Windows.Controls.Canvas lienzo;
public List<RoomPlanData>ambientes;
public List<Outlet>salidas;
public List<Board>tableros;
public System.Windows.Media.SolidColorBrush apagado;
public List<Circuit>ultimo;
public System.Windows.Controls.CheckBox ShowRoutesCheck;
public System.Windows.Media.Brush carbon;
public System.Windows.Controls.StackPanel lista;
public System.Windows.Window Window;
public Func<PlanOptions,List<Circuit>>agrupar;
public System.Windows.Controls.TextBlock CircuitCountText;
public System.Windows.Controls.TextBlock LightCountText;
public System.Windows.Controls.TextBlock OutletCountText;
public System.Windows.Controls.TextBlock rMax;
public System.Windows.Controls.TextBlock piePlanta;
public System.Windows.Shapes.Ellipse punto;
public System.Windows.Controls.TextBlock estado;
public System.Windows.Controls.Button aceptar;
public PlanOptions resultado;
internal DialogState(){}
/// <summary>
/// Handed to the controls as their change callback; going through recalcular lets the target change
/// after the controls exist.
/// </summary>
internal void Recalculate(){
recalcular();}
/// <summary>
/// Limits are rounded to the nearest whole number with Math.Round's default, so 12.6 becomes 13 and
/// 12.5 becomes 12; an unchecked or indeterminate box gives false, and no combo selection gives the
/// resource default board name.
/// </summary>
private PlanOptions BuildSettings(){PlanOptions settings=new PlanOptions{Tablero=lTab.SelectedItem as string??Resources.Messages.bu(),MaxLuz=(int)Math.Round(maxLuz()),MaxToma=(int)Math.Round(maxToma())};settings.PorAmbiente=AmbientCheck?.IsChecked ?? false;settings.Colorear=cbCol.IsChecked==true;settings.Cableado=WiringCheck.IsChecked==true;settings.Rehacer=RedoCheck.IsChecked==true;return settings;}
/// <summary>
/// Rebuilds the whole canvas: skips drawing when either side is under 20, fits the mapper to all
/// room contour points and outlet positions, draws every outlet in the dim brush, then each circuit
/// in a palette colour cycled by index, then the board marker on top. A route starts at the
/// selected board, or at the circuit's first point when no board matches, and bends each segment by
/// offsetting its midpoint perpendicular by 0.14 of the step: from (0,0) to (100,0) the control
/// point is (50,14). The 28 by 18 marker is shifted by half its size to center it.
/// </summary>
private void Redraw(){var router=new WireRouter();router.Owner=this;lienzo.Children.Clear();double width=lienzo.ActualWidth;double height=lienzo.ActualHeight;if(width<20||height<20){return;}router.Layout=new ControlFactory.FloorPlanMapper(System.Linq.Enumerable.ToList(ambientes.SelectMany(w=>w.Contorno).Concat(salidas.Select(w=>(w.PositionX,w.PositionY)))),width,height,18);ControlFactory.DrawRooms(lienzo,router.Layout,ambientes,false);var board=tableros.FirstOrDefault(MatchesSelectedBoard);var boardPoint=board==null?null:(System.Windows.Point?)router.Layout.ToCanvas(board.PositionX,board.PositionY);foreach(var outlet in salidas){ControlFactory.DrawDot(lienzo,router.Layout.ToCanvas(outlet.PositionX,outlet.PositionY),6,apagado,null,0);}for(int index=0;index<ultimo.Count;index++){var brush=ControlFactory.ToSolidBrush(ControlFactory.Circuitos[index%ControlFactory.Circuitos.Length],255);var circuit=ultimo[index];var points=circuit.Indices.Select(router.GetPoint).ToList();if(points.Count==0){continue;}if(ShowRoutesCheck.IsChecked==true){var figure=new System.Windows.Media.PathFigure{StartPoint=boardPoint??points[0]};var previous=figure.StartPoint;foreach(var point in boardPoint==null?points.Skip(1):points){var middle=new System.Windows.Point((previous.X+point.X)/2,(previous.Y+point.Y)/2);var dx=point.X-previous.X;var dy=point.Y-previous.Y;figure.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(new(middle.X-dy*.14,middle.Y+dx*.14),point,true));previous=point;}var geometry=new System.Windows.Media.PathGeometry();geometry.Figures.Add(figure);lienzo.Children.Add(new System.Windows.Shapes.Path{Data=geometry,Stroke=brush,StrokeThickness=1.8,Opacity=.95});}foreach(var point in points){if(circuit.EsLuz){ControlFactory.DrawDot(lienzo,point,11,brush,carbon,2);}else{ControlFactory.DrawSquare(lienzo,point,9,brush,carbon,2);}}}if(boardPoint!=null){var marker=new System.Windows.Controls.Border{Width=28,Height=18,CornerRadius=new(2),Background=ControlFactory.ToSolidBrush(ControlFactory.ColorTablero,255),BorderBrush=carbon,BorderThickness=new(2),Child=new System.Windows.Controls.TextBlock{Text=Resources.Messages.BvR(),FontSize=10,FontWeight=System.Windows.FontWeights.SemiBold,Foreground=System.Windows.Media.Brushes.White,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center}};System.Windows.Controls.Canvas.SetLeft(marker,boardPoint.Value.X-14);System.Windows.Controls.Canvas.SetTop(marker,boardPoint.Value.Y-9);lienzo.Children.Add(marker);}}
/// <summary>
/// When several boards share the selected name, FirstOrDefault in Redraw takes the first.
/// </summary>
private bool MatchesSelectedBoard(Board board){return board.Nombre==lTab.SelectedItem as string;}
/// <summary>
/// One row per circuit; the swatch uses the same index modulo palette length as Redraw, so list
/// colours match the plan, and the shown number is the index plus one.
/// </summary>
private void RefreshList(){lista.Children.Clear();for(int index=0;index<ultimo.Count;index++){var circuit=ultimo[index];var row=new System.Windows.Controls.Grid{Margin=new(0,0,0,5)};row.ColumnDefinitions.Add(new(){Width=new(18)});row.ColumnDefinitions.Add(new(){Width=new(34)});row.ColumnDefinitions.Add(new(){Width=new(110)});row.ColumnDefinitions.Add(new());row.ColumnDefinitions.Add(new(){Width=System.Windows.GridLength.Auto});var swatch=new System.Windows.Shapes.Ellipse{Width=9,Height=9,Fill=ControlFactory.ToSolidBrush(ControlFactory.Circuitos[index%ControlFactory.Circuitos.Length],255),VerticalAlignment=System.Windows.VerticalAlignment.Center,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};row.Children.Add(swatch);var number=ControlFactory.CreateTextBlock(Window,Resources.Messages.aCJ()+(index+1),Resources.Messages.aOU());number.TextWrapping=System.Windows.TextWrapping.NoWrap;System.Windows.Controls.Grid.SetColumn(number,1);row.Children.Add(number);var kind=ControlFactory.CreateTextBlock(Window,circuit.EsLuz?Resources.Messages.aOK():Resources.Messages.aOk(),Resources.Messages.aPC());kind.TextWrapping=System.Windows.TextWrapping.NoWrap;System.Windows.Controls.Grid.SetColumn(kind,2);row.Children.Add(kind);var rooms=ControlFactory.CreateTextBlock(Window,circuit.Ambientes,Resources.Messages.aPb());rooms.TextWrapping=System.Windows.TextWrapping.NoWrap;rooms.TextTrimming=System.Windows.TextTrimming.CharacterEllipsis;System.Windows.Controls.Grid.SetColumn(rooms,3);row.Children.Add(rooms);var count=ControlFactory.CreateTextBlock(Window,circuit.Indices.Count+Resources.Messages.zW(),Resources.Messages.aOU());count.TextWrapping=System.Windows.TextWrapping.NoWrap;count.Margin=new(10,0,0,0);System.Windows.Controls.Grid.SetColumn(count,4);row.Children.Add(count);lista.Children.Add(row);}}
/// <summary>
/// Any exception from the grouping function leaves an empty circuit list, which shows zero counts,
/// the not-ready status and a disabled Accept. The footer compares the outlet count with the total
/// of all circuit indices, so a point listed in two circuits is counted twice there.
/// </summary>
internal void Recompute(){PlanOptions settings=BuildSettings();try{ultimo=agrupar(settings);}catch{ultimo=new List<Circuit>();}int lights=ultimo.Count(w=>w.EsLuz);int outletCount=ultimo.Count-lights;CircuitCountText.Text=ultimo.Count.ToString();LightCountText.Text=lights.ToString();OutletCountText.Text=outletCount.ToString();rMax.Text=string.Format(Resources.Messages.Bvr(),ultimo.Count,lights,outletCount);int points=ultimo.Sum(w=>w.Indices.Count);piePlanta.Text=string.Format(Resources.Messages.BvS(),salidas.Count,points,settings.Tablero);bool ready=ultimo.Count>0;punto.Fill=ControlFactory.ToSolidBrush(ready?System.Windows.Media.Color.FromRgb(0x2e,0x9e,0x5b):System.Windows.Media.Color.FromRgb(0xc9,0x8a,0x00),255);estado.Text=ready?string.Format(Resources.Messages.BvT(),ultimo.Count,settings.Tablero):Resources.Messages.Bvs();aceptar.IsEnabled=ready;RefreshList();Redraw();}
/// <summary>
/// A resize only redraws the last circuits; it does not run the grouping again.
/// </summary>
internal void OnCanvasSizeChanged(object sender,System.Windows.SizeChangedEventArgs e){Redraw();}
internal void OnLoaded(object sender,System.Windows.RoutedEventArgs e){recalcular();}
/// <summary>
/// Setting DialogResult to true closes the window and makes ShowDialog return true, so resultado
/// reaches the caller.
/// </summary>
internal void OnAcceptClicked(object sender,System.Windows.RoutedEventArgs e){resultado=BuildSettings();ControlFactory.SaveSetting(Resources.Messages.jQ(),resultado);Window.DialogResult=true;}
}
/// <summary>
/// Layout must be assigned before GetPoint is used; Owner supplies the outlet list that circuit
/// indices point into.
/// </summary>
private sealed class WireRouter{
public ControlFactory.FloorPlanMapper Layout;
public DialogState Owner;
/// <summary>
/// Looks up the outlet by list position and maps it to canvas coordinates; an index outside the
/// list throws ArgumentOutOfRangeException.
/// </summary>
public System.Windows.Point GetPoint(int index){return Layout.ToCanvas(Owner.salidas[index].PositionX,Owner.salidas[index].PositionY);}}}
