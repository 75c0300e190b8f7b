/*
 * Allows only one running copy per Windows user, then opens the main window over a per-user folder
 * under local application data and hands it the update client's check method. The client and mutex
 * stay in fields so that exit can release them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using MibeLor.Desktop.Services;
using MibeLor.Desktop.Services.Updates;
using MibeLor.Labels.Core;
using MibeLor.Labels.Printing;

namespace MibeLor.Labels;

public partial class App : Application
{
    Mutex? instance;
    LabelsUpdateClient? updates;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The hex digest keeps the backslash and any other characters of the domain and user name
        // out of the mutex name.
        var user = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($@"{Environment.UserDomainName}\{Environment.UserName}")));
        // The mutex is created already owned, and first reports whether this process made the name
        // or another copy for this user holds it.
        instance = new Mutex(true, $@"Local\MibeLor.Etiquetas.{user}", out var first);
        if (!first) { MessageBox.Show("MibeLor Etiquetas ya está abierta.", "Etiquetas"); Shutdown(); return; }
        updates = new(null, null);
        new MainWindow(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MibeLor.Etiquetas"), null, null, null, updates.CheckAsync, null, null).Show();
    }
    protected override void OnExit(ExitEventArgs e) { updates?.Dispose(); instance?.Dispose(); base.OnExit(e); }
}
