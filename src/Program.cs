/*
 * Chooses a mode from the command-line arguments: finishing a launcher self-update, a normal
 * interactive launch, a verification run that writes PASS or the exception to a report file, or a
 * preview that saves the rendered window as a PNG. Outside the update path, it finds the install
 * root, migrates its layout, loads the window from an embedded XAML resource and hands it to
 * Launcher with a LauncherCore for that root. Failures go to a file in verify and preview modes
 * and to a message box otherwise, with exit code 1.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        // The update step runs before any root lookup or window loading and returns its own exit
        // code.
        if (args.Length > 0 && args[0] == "--finish-update")
        {
            try { LauncherUpdater.Finish(args); return 0; }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Launcher update failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
        var preview=args.Length>=2 && args[0]=="--preview";
        // Each verify mode needs exactly four arguments: the mode, a value at args[1] that only
        // the build flow reads, "--root" and a path.
        var verifyBuild=args.Length==4 && args[0]=="--verify-build" && args[2]=="--root";
        var verifyControls=args.Length==4 && args[0]=="--verify-controls" && args[2]=="--root";
        var verifySettings=args.Length==4 && args[0]=="--verify-settings" && args[2]=="--root";
        var verify=verifyBuild || verifyControls || verifySettings;
        // Stays null until the report path is known, so the outer catch writes a report only when
        // it has somewhere to go.
        string report=null;
        try
        {
            var here=AppDomain.CurrentDomain.BaseDirectory;
            var parent=Path.GetFullPath(Path.Combine(here,".."));
            // Prefers the executable's folder, then its parent, and falls back to the executable's
            // folder when neither holds an installation.
            var root=LauncherCore.HasInstallation(here)?here:LauncherCore.HasInstallation(parent)?parent:here;
            // Any mode with "--root" at args[2] overrides detection, preview included.
            if(args.Length>=4 && args[2]=="--root"){root=Path.GetFullPath(args[3]);}
            CompactLayout.Migrate(root);
            var app=new Application{ShutdownMode=ShutdownMode.OnMainWindowClose};
            Window w;
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.xaml"))
            {
                w=(Window)XamlReader.Load(stream);
            }
            var launcher=new Launcher(w,new LauncherCore(root),preview,verify);
            if(verify)
            {
                report=Path.Combine(root,"logs",verifyBuild?"launcher-build-verification.txt":verifySettings?"launcher-settings-verification.txt":"launcher-controls-verification.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(report));
                // ContentRendered can be raised more than once, so this flag keeps the flow to a
                // single run.
                var started=false;
                w.ContentRendered += async (s,e) =>
                {
                    if(started){return;}
                    started=true;
                    try
                    {
                        if(verifyBuild){await launcher.VerifyBuildFlow(args[1]);}else if(verifySettings){launcher.VerifySettingsFlow();}else{launcher.VerifyControlsFlow();}
                        File.WriteAllText(report,"PASS\n");
                        app.Shutdown(0);
                    }
                    catch(Exception error)
                    {
                        File.WriteAllText(report,error.ToString());
                        app.Shutdown(1);
                    }
                };
            }
            if(preview)
            {
                if(args.Length>=5){launcher.PreviewPage(args[4]);}
                w.ContentRendered+=delegate
                {
                    // Capturing at idle priority lets pending layout and rendering work run first;
                    // args[1] is the output PNG path.
                    w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(delegate
                    {
                        try
                        {
                            w.UpdateLayout();
                            // Sizes are rounded up to whole pixels at 96 DPI, so a width of 800.4
                            // gives 801.
                            var bmp=new RenderTargetBitmap((int)Math.Ceiling(w.ActualWidth),(int)Math.Ceiling(w.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);
                            bmp.Render(w);
                            var encoder=new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bmp));
                            using(var f=File.Create(args[1])){encoder.Save(f);}
                            app.Shutdown(0);
                        }
                        catch(Exception error){File.WriteAllText(args[1]+".error.txt",error.ToString());app.Shutdown(1);}
                    }));
                };
            }
            // Blocks until Shutdown is called, then returns the exit code passed to it.
            return app.Run(w);
        }
        catch(Exception error)
        {
            if(verify&&report!=null){File.WriteAllText(report,error.ToString());}else if(preview){File.WriteAllText(args[1]+".error.txt",error.ToString());}else{MessageBox.Show(error.ToString(),"Yo-kai Watch 2 Launcher",MessageBoxButton.OK,MessageBoxImage.Error);}
            return 1;
        }
    }
}
