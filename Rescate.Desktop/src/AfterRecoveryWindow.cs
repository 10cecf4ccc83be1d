/*
 * A WPF window shown after a recovery that lets the user open the recovered files in Explorer or,
 * optionally, wipe a USB drive in two stages. Prepare asks ReusePlanner for a plan for the chosen
 * non-boot, non-system USB disk. Execute is enabled only once a plan exists and the typed text
 * exactly matches ReusePlanner.ConfirmationText for the plan's drive letter. Execute saves the
 * confirmed plan as JSON, starts an elevated helper executable, and polls progress and result JSON
 * files in the plan's report folder. The plan and busy fields are shared state: changing the disk,
 * mode or letter discards the plan, and busy disables the inputs and blocks closing.
 */
namespace Rescate.Desktop;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rescate.Core;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public sealed class AfterRecoveryWindow : Window
{
    /// <summary>
    /// project is used only to locate the helper executable, while caseFolder and reviewFolder are
    /// handed to ReusePlanner.Prepare.
    /// </summary>
    private readonly string project;
    private readonly string caseFolder;
    private readonly string reviewFolder;
    private readonly ComboBox disks = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly ComboBox mode = new() { Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// One character, defaulting to E; Prepare upper-cases it, so typing e gives drive letter E.
    /// </summary>
    private readonly TextBox letter = new() { Text = "E", MaxLength = 1, Width = 65, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    private readonly TextBox confirmation = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBox detail = new() { IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 155 };
    private readonly Button prepare = new() { Content = "Preparar y verificar respaldos" };
    private readonly Button execute = new() { Content = "Formatear la USB seleccionada", IsEnabled = false, Background = Brushes.DarkRed, Foreground = Brushes.White };
    /// <summary>
    /// Null until Prepare succeeds; Invalidate clears it, and so does the end of every Execute,
    /// whether it succeeds or fails.
    /// </summary>
    private ReusePlan? plan;
    /// <summary>
    /// True while Prepare or Execute is running; read by the confirmation handler and the Closing
    /// handler.
    /// </summary>
    private bool busy;

    public AfterRecoveryWindow(string root, string casePath, string reviewPath)
    {
        project = root; caseFolder = casePath; reviewFolder = reviewPath;
        Title = "Después de recuperar · conservar o reutilizar"; Width = 800; Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 19, 46)); Foreground = Brushes.White;
        StackPanel p = new() { Margin = new Thickness(24) };
        ScrollViewer viewer = new() { Content = p, Background = Background, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = viewer;
        p.Children.Add(new TextBlock { Text = "¿Qué hacer después de recuperar?", FontSize = 23, FontWeight = FontWeights.SemiBold });
        p.Children.Add(new TextBlock { Text = "Recomendado: conservar los archivos en la computadora. Formatear no repara daños físicos. Los respaldos de la computadora se conservan con cualquier opción.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) });
        var open = new Button { Content = "Conservar y abrir archivos en la computadora" };
        p.Children.Add(open);
        // ArgumentList passes the path to the 00_Por_tipo folder, after Safety.LocalPath, as a
        // single argument without going through a shell.
        open.Click += (_, _) => Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { Rescate.Core.Safety.LocalPath(Path.Combine(reviewFolder, "00_Por_tipo")) } });
        var optional = new StackPanel();
        p.Children.Add(new Expander { Header = "Opcional: borrar y reutilizar la USB", Content = optional, IsExpanded = false, Margin = new Thickness(0, 18, 0, 0) });
        optional.Children.Add(new TextBlock { Text = "Opcional: reutilización con borrado", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 0) });
        optional.Children.Add(disks);
        optional.Children.Add(new TextBlock { Text = "Letra actual de la memoria USB:" });
        optional.Children.Add(letter);
        mode.Items.Add("Formatear y dejar vacía; conservar archivos en la computadora");
        mode.Items.Add("Formatear y copiar sólo los archivos con comprobación superada");
        mode.SelectedIndex = 1;
        optional.Children.Add(mode);
        optional.Children.Add(prepare);
        optional.Children.Add(detail);
        optional.Children.Add(new TextBlock { Text = "Sólo si decides borrar la memoria, escribe BORRAR seguido de su letra y dos puntos (ejemplo: BORRAR E:). Se perderá el contenido de la USB.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        optional.Children.Add(confirmation);
        optional.Children.Add(execute);
        optional.Children.Add(new TextBlock { Text = "No se certifica la fiabilidad de la USB. No desconectarla durante formateo o copia. No se copian fragmentos, archivos dudosos ni accesos directos. Los datos de la computadora no se eliminan.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });

        // The comparison is an exact, case-sensitive string match, so any difference in case or
        // spacing keeps the button disabled.
        confirmation.TextChanged += (_, _) => execute.IsEnabled = !busy && plan != null && confirmation.Text == Rescate.Core.ReusePlanner.ConfirmationText(plan.DriveLetter);
        // Any change of disk, mode or letter drops the plan, so a confirmation can never apply to
        // a selection other than the one that was prepared.
        disks.SelectionChanged += (_, _) => Invalidate();
        mode.SelectionChanged += (_, _) => Invalidate();
        letter.TextChanged += (_, _) => Invalidate();
        prepare.Click += async (_, _) => await Prepare();
        execute.Click += async (_, _) => await Execute();
        Loaded += async (_, _) =>
        {
            try
            {
                // Boot and system disks are filtered out so they never appear as targets; a
                // listing failure only shows its message.
                disks.ItemsSource = (await UsbInventory.List()).Where(y => !y.IsBoot && !y.IsSystem).ToArray();
                detail.Text = "Selecciona la memoria por modelo y capacidad. No se preparará su formateo hasta terminar el diagnóstico y verificar los respaldos.";
            }
            catch (Exception error) { detail.Text = error.Message; }
        };
        Closing += (_, e) =>
        {
            // Closing is cancelled while an operation runs, so the polling loop is not abandoned
            // mid-format.
            if (busy) { e.Cancel = true; detail.Text += "\nEspera a que termine la operación antes de cerrar."; }
        };
    }

    private void Invalidate()
    {
        // Clearing the confirmation also fires TextChanged, which recomputes the Execute button;
        // it is disabled here as well.
        plan = null; confirmation.Text = ""; execute.IsEnabled = false;
    }

    private void Busy(bool value)
    {
        busy = value; prepare.IsEnabled = !value; disks.IsEnabled = !value; mode.IsEnabled = !value; letter.IsEnabled = !value; confirmation.IsEnabled = !value;
        // Applies the same enabling rule as the confirmation handler once the busy state changes.
        execute.IsEnabled = !value && plan != null && confirmation.Text == Rescate.Core.ReusePlanner.ConfirmationText(plan.DriveLetter);
    }

    private async Task Prepare()
    {
        if (disks.SelectedItem is not UsbDisk target)
        {
            detail.Text = "Selecciona una USB conectada."; return;
        }
        // The old plan is dropped before awaiting, so a failed preparation leaves no plan that
        // could be executed.
        Busy(true); plan = null; detail.Text = "Verificando la imagen y los archivos de la computadora. No se escribe en la USB…";
        try
        {
            // Mode index 0 maps to FormatOnly and any other index to FormatAndCopy;
            // CancellationToken.None means preparation cannot be cancelled from this window.
            plan = await Rescate.Core.ReusePlanner.Prepare(caseFolder, reviewFolder, target, letter.Text.ToUpperInvariant(), mode.SelectedIndex == 0 ? "FormatOnly" : "FormatAndCopy", CancellationToken.None);
            // Size is shown in decimal gigabytes, so files totalling 2,500,000,000 bytes appear as
            // 2.50 GB.
            detail.Text = $"PLAN PREPARADO — TODAVÍA NO SE HA BORRADO NADA\n\nDestino: {target}, letra {plan.DriveLetter}:\nSistema de archivos: exFAT\nOperación: {(plan.Operation=="FormatOnly"?"formatear y dejar vacía":"formatear y copiar archivos comprobados")}\nSelección respaldada: {plan.Files.Count:N0} archivos, {plan.Files.Sum(f=>f.Length)/1_000_000_000d:N2} GB.\n\nLa imagen y los archivos se conservarán en la computadora. El último diagnóstico completo coincide con la imagen.\nPlan guardado en: {plan.ReportFolder}";
        }
        catch (Exception error) { detail.Text = "Operación bloqueada: " + error.Message; }
        finally { Busy(false); }
    }

    private async Task Execute()
    {
        // The guard is re-checked because the button state alone is not relied on.
        if (plan == null || confirmation.Text != Rescate.Core.ReusePlanner.ConfirmationText(plan.DriveLetter)) return;
        Busy(true);
        try
        {
            // A with-expression copy carries the typed confirmation, while the stored plan stays
            // unchanged.
            ReusePlan request = plan with { Confirmation = confirmation.Text };
            string requestFile = Path.Combine(plan.ReportFolder, "confirmed-request.json");
            await ImageAcquirer.AtomicJson(requestFile, request);
            // The helper is launched through the shell with the runas verb, which asks for
            // elevation, and it receives the request file path in quotes; a null Process becomes
            // an IOException.
            string helper = Path.Combine(project, "app-reutilizar", "RescateUSB.Reutilizar.exe");
            using Process process = Process.Start(new System.Diagnostics.ProcessStartInfo(helper)
            {
                UseShellExecute = true, Verb = "runas", Arguments = "\"" + requestFile + "\"", WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new IOException("No se inició la operación.");
            detail.Text = "Operación confirmada. Verificando antes del borrado; después se formateará la USB. No desconectarla.";
            // The window polls once per second until the helper exits, showing Status, Done and
            // Total from the progress file.
            while(!process.HasExited)
            {
                await Task.Delay(1000);
                string progress=Path.Combine(plan.ReportFolder,"reuse-progress.json");
                if(File.Exists(progress))
                {
                    // IO and JSON parse errors are ignored because the helper may be writing the
                    // file at that moment; the next poll reads it again.
                    try{using JsonDocument x=JsonDocument.Parse(await File.ReadAllTextAsync(progress));detail.Text=$"{x.RootElement.GetProperty("Status").GetString()}\nArchivos: {x.RootElement.GetProperty("Done")} / {x.RootElement.GetProperty("Total")}\nNo desconectes la memoria. Los respaldos permanecen en la computadora.";}catch(IOException){}catch(JsonException){}
                }
            }
            string result=Path.Combine(plan.ReportFolder,"reuse-result.json");
            // A missing result file is reported as a failure and is never treated as success.
            if(!File.Exists(result)) throw new IOException("No hay informe final. No se presume que terminó; conserva todos los respaldos.");
            using JsonDocument doc=JsonDocument.Parse(await File.ReadAllTextAsync(result));
            var root=doc.RootElement;
            // Only a Status of Finalizado counts as success and shows Copied; any other status
            // shows the Error property instead.
            detail.Text=root.GetProperty("Status").GetString()=="Finalizado"?$"Operación terminada. Archivos copiados y verificados: {root.GetProperty("Copied")}.\n\nLos respaldos siguen en la computadora. Esta comprobación no certifica toda la capacidad ni la retención futura.\nInforme: {result}":("La operación no terminó: "+root.GetProperty("Error").GetString()+"\nEl formateo, si llegó a comenzar, no se revierte. Los respaldos de la computadora permanecen.\nInforme: "+result);
        }
        catch (Exception error) { detail.Text = "No se completó la operación: " + error.Message; }
        finally { plan = null; confirmation.Text = ""; Busy(false); }
    }
}
