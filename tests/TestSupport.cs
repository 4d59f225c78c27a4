using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObviTia.Tests;

/// <summary>Classes touching LauncherConfig or forms join this collection: they never run in parallel.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LauncherCollection
{
    public const string Name = "Launcher";
}

internal static class TestSupport
{
    private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static
        | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    private static readonly Dictionary<FieldInfo, object> s_ConfigDefaults = typeof(LauncherConfig)
        .GetFields(BindingFlags.Static | BindingFlags.Public).Where(f => !f.IsLiteral && !f.IsInitOnly)
        .ToDictionary(f => f, f => f.GetValue(null));

    /// <summary>Puts LauncherConfig's fields back to their start values.</summary>
    public static void ResetConfig()
    {
        foreach (KeyValuePair<FieldInfo, object> pair in s_ConfigDefaults)
            pair.Key.SetValue(null, pair.Value);
    }

    /// <summary>Points LauncherConfig's URLs and server at loopback ports where nothing listens.</summary>
    public static void UseDeadLoopback()
    {
        LauncherConfig.ManifestUrl = DeadUrl() + "manifest.json";
        LauncherConfig.BaseDownloadUrl = DeadUrl();
        LauncherConfig.AuthUrl = DeadUrl() + "auth/";
        LauncherConfig.PortalAuthUrl = DeadUrl() + "portal";
        LauncherConfig.ServerHost = "127.0.0.1";
        LauncherConfig.ServerPort = FreePort();
        LauncherConfig.VoiceUrl = "ws://127.0.0.1:" + FreePort() + "/voice/";
    }

    /// <summary>Throws unless the interfaces that are up carry only loopback or the test network's addresses (unshare --net).</summary>
    public static void RequireIsolatedNetwork()
    {
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (IPAddress address in nic.GetIPProperties().UnicastAddresses.Select(a => a.Address))
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Down && !IPAddress.IsLoopback(address)
                    && !address.IsIPv6LinkLocal && !new[] { "203.0.113.10", "192.168.1.175" }.Contains(address.ToString()))
                    throw new InvalidOperationException("Run inside unshare --net: " + nic.Name + " has " + address);
            }
        }
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>An http URL, with trailing slash, on a loopback port nobody listens on.</summary>
    public static string DeadUrl()
    {
        return "http://127.0.0.1:" + FreePort() + "/";
    }

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                return false;
            Thread.Sleep(20);
        }
        return true;
    }

    // Private members; a Type as target means static ones.
    private static FieldInfo Field(object target, string name)
    {
        for (Type t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
        {
            if (t.GetField(name, AnyMember) != null)
                return t.GetField(name, AnyMember);
        }
        throw new MissingFieldException(name);
    }

    /// <summary>Reads a field (an event's too) of any access.</summary>
    public static T Get<T>(object target, string name)
    {
        return (T)Field(target, name).GetValue(target is Type ? null : target);
    }

    public static void Set(object target, string name, object value)
    {
        Field(target, name).SetValue(target is Type ? null : target, value);
    }

    /// <summary>Calls a method of any access (optional parameters may be left out); out values come back in args.</summary>
    public static object Call(object target, string name, params object[] args)
    {
        args = args ?? new object[] { null };
        MethodInfo method = null;
        for (Type t = target as Type ?? target.GetType(); t != null && method == null; t = t.BaseType)
        {
            method = t.GetMethods(AnyMember).Where(m => m.Name == name && m.GetParameters().Length >= args.Length
                && m.GetParameters().Skip(args.Length).All(p => p.IsOptional)).OrderBy(m => m.GetParameters().Length).FirstOrDefault();
        }
        object[] callArgs = args.Concat(method.GetParameters().Skip(args.Length).Select(p => p.DefaultValue)).ToArray();
        try
        {
            return method.Invoke(target is Type ? null : target, callArgs);
        }
        catch (TargetInvocationException ex)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
        finally
        {
            Array.Copy(callArgs, args, args.Length);
        }
    }

    /// <summary>Raises Click as a user's click does, even on a hidden or disabled control.</summary>
    public static void Click(Control control)
    {
        Call(control, "OnClick", EventArgs.Empty);
    }

    public static string NewDirectory()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obvitia-tests", Guid.NewGuid().ToString("N"))).FullName;
    }

    public static void DeleteDirectory(string path)
    {
        try
        {
            Directory.Delete(path, true);
        }
        catch { }
    }

    /// <summary>Writes a file, making its folder; returns the path.</summary>
    public static string WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Writes an executable sh script under any name (Mono runs it with or without shell execute).</summary>
    public static string WriteScript(string path, string shellBody)
    {
        WriteFile(path, "#!/bin/sh\n" + shellBody + "\n");
        Process.Start(new ProcessStartInfo("chmod", "755 \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
        return path;
    }

    public static string Hex(byte[] data)
    {
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    public static string Sha256(byte[] data)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return Hex(sha.ComputeHash(data));
    }
}

/// <summary>A form run on its own STA thread; the constructor returns once it is shown (Load has run).</summary>
internal sealed class FormHost<T> : IDisposable where T : Form
{
    private readonly Thread m_Thread;
    private readonly List<string> m_Dialogs = new List<string>();
    private System.Windows.Forms.Timer m_DialogTimer;

    public T Form { get; private set; }

    /// <summary>"Caption: message" of each dialog AnswerDialogs closed.</summary>
    public IList<string> Dialogs { get { lock (m_Dialogs) return m_Dialogs.ToList(); } }

    public FormHost(Func<T> create)
    {
        ManualResetEvent shown = new ManualResetEvent(false);
        Exception failure = null;
        m_Thread = new Thread(() =>
        {
            try
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception);
                Form = create();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            shown.Set();
        }) { IsBackground = true };
        m_Thread.SetApartmentState(ApartmentState.STA);
        m_Thread.Start();
        if (!shown.WaitOne(15000) || failure != null)
            throw new InvalidOperationException("The form was not shown: " + failure, failure);
    }

    public void Invoke(Action action)
    {
        Form.Invoke(action);
    }

    public TResult Invoke<TResult>(Func<TResult> func)
    {
        return (TResult)Form.Invoke(func);
    }

    /// <summary>Polls a condition on the UI thread.</summary>
    public bool WaitUntil(Func<T, bool> condition, int timeoutMs = 10000)
    {
        return TestSupport.WaitUntil(() => Invoke(() => condition(Form)), timeoutMs);
    }

    /// <summary>From now on other forms of this thread (message or input box) are recorded and closed with result (null stops), their text box set to input.</summary>
    public void AnswerDialogs(DialogResult? result, string input = null)
    {
        Invoke(() =>
        {
            if (m_DialogTimer != null)
                m_DialogTimer.Dispose();
            m_DialogTimer = result == null ? null : new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            if (result != null)
                m_DialogTimer.Tick += (s, e) => Answer(result.Value, input);
        });
    }

    private void Answer(DialogResult result, string input)
    {
        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible && !f.InvokeRequired).ToList())
        {
            // Mono's message box draws its text, kept in msgbox_text, itself.
            FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            lock (m_Dialogs)
                m_Dialogs.Add(dialog.Text + ": " + (message != null ? message.GetValue(dialog) : ""));
            foreach (TextBox box in dialog.Controls.OfType<TextBox>().Where(b => input != null))
                box.Text = input;
            dialog.DialogResult = result;
        }
    }

    public void Dispose()
    {
        try
        {
            Form.BeginInvoke((Action)(() =>
            {
                AnswerDialogs(null);
                Form.Close();
                Application.ExitThread();
            }));
        }
        catch { }
        m_Thread.Join(5000);
    }
}

/// <summary>A loopback HttpListener: logs "METHOD /path", then answers by Handler (given the body; true when done), Files or 404.</summary>
internal sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener m_Listener = new HttpListener();
    private readonly List<string> m_Requests = new List<string>();

    /// <summary>Base URL with a trailing slash.</summary>
    public readonly string Url = "http://127.0.0.1:" + TestSupport.FreePort() + "/";

    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

    public Func<HttpListenerContext, string, bool> Handler;

    public IList<string> Requests { get { lock (m_Requests) return m_Requests.ToList(); } }

    public LoopbackHttpServer()
    {
        m_Listener.Prefixes.Add(Url);
        m_Listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = m_Listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    public void AddFile(string path, string text)
    {
        Files[path] = Encoding.UTF8.GetBytes(text);
    }

    /// <summary>Serves at path a manifest with the extra JSON members and ASCII files given as "path=content" (served under files/).</summary>
    public void ServeManifest(string path, string extra, params string[] files)
    {
        StringBuilder json = new StringBuilder("{" + extra + "\"base_url\":\"" + Url + "files/\",\"files\":[");
        foreach (string[] file in files.Select(f => f.Split('=')))
        {
            AddFile("files/" + file[0], file[1]);
            json.AppendFormat("{{\"path\":\"{0}\",\"size\":{1},\"sha256\":\"{2}\"}},", file[0], file[1].Length, TestSupport.Sha256(Encoding.UTF8.GetBytes(file[1])));
        }
        AddFile(path, json.ToString().TrimEnd(',') + "]}");
    }

    private void Answer(HttpListenerContext context)
    {
        try
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            lock (m_Requests)
                m_Requests.Add(context.Request.HttpMethod + " " + path);
            byte[] file;
            if (Handler != null && Handler(context, body))
                return;
            if (Files.TryGetValue(path.TrimStart('/'), out file))
                Respond(context, 200, file);
            else
                Respond(context, 404, "not found");
        }
        catch
        {
            context.Response.Abort();
        }
    }

    public static void Respond(HttpListenerContext context, int status, string text)
    {
        Respond(context, status, Encoding.UTF8.GetBytes(text));
    }

    public static void Respond(HttpListenerContext context, int status, byte[] data)
    {
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
    }

    public void Dispose()
    {
        m_Listener.Close();
    }
}
