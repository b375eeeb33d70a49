/*
 * Runs a single-instance background helper: it picks a state directory, takes a named mutex so a
 * second copy exits with 0, then wires one shared VoiceState through the audio engine, relay link
 * and local control channel. It polls every five seconds and stops on Ctrl+C, on RequestShutdown,
 * or once no client is connected and none has been seen for over three minutes. Exit code 2 means
 * the control channel could not start.
 */
namespace DalveRel;

internal static partial class Program
{
    /// <summary>
    /// Shared by RequestShutdown, the Ctrl+C handler and the poll loop; cancelling it makes the
    /// pending Task.Delay throw, so shutdown does not wait out the five seconds.
    /// </summary>
    private static readonly CancellationTokenSource Shutdown = new();

    /// <summary>Fecha o helper limpo.</summary>
    public static void RequestShutdown() => Shutdown.Cancel();

    private static async Task<int> Main(string[] args)
    {
        string dir = ResolveDirectory(args);
        Log.Init(dir);

        // única instância
        Mutex? singleInstance = null;
        try
        {
            // A false createdNew means another process already holds this name; if creating the
            // mutex throws, the helper keeps running without single-instance protection.
            singleInstance = new Mutex(true, ResolveMutexName(args), out bool createdNew);
            if (!createdNew)
            {
                Log.Info("outra instancia ja esta rodando; saindo");
                singleInstance.Dispose();
                return 0;
            }
        }
        catch (Exception e)
        {
            Log.Warn("sem controle de instancia unica: " + e.Message);
        }

        try
        {
            var state = new VoiceState();
            using AudioEngine audio = new(state);
            // The await using declarations are disposed in reverse order, so control goes first,
            // then link, then audio.
            await using RelayLink link = new(state, audio);
            await using LocalControl control = new(dir, state, audio, link,
                LocalPortPolicy.Resolve(dir, args));

            try
            {
                control.Start();
            }
            catch (Exception e)
            {
                Log.Error("nao foi possivel abrir o canal de controle", e);
                return 2;
            }

            Console.CancelKeyPress += (_, eventArgs) =>
            {
                // Setting Cancel keeps the process alive so the loop ends normally and the
                // disposals and finally block still run.
                eventArgs.Cancel = true;
                Shutdown.Cancel();
            };

            // encerra quando: pedido por sinal, ou nenhum client conectado e nenhum visto há mais de 3 minutos
            try
            {
                while (!Shutdown.IsCancellationRequested)
                {
                    await Task.Delay(5000, Shutdown.Token).ConfigureAwait(false);
                    // Both conditions must hold; a client last seen two minutes ago keeps the
                    // helper alive for at least another minute, checked in five-second steps.
                    if (!control.HasClient
                        && DateTime.UtcNow - control.LastClientSeen > TimeSpan.FromMinutes(3))
                    {
                        Log.Info("nenhum client conectado; encerrando");
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }

            Log.Info("--- DalveRel encerrado ---");
            return 0;
        }
        finally
        {
            singleInstance?.Dispose();
        }
    }

    /// <summary>Diretório de estado: --dir= explícito ou %APPDATA%\OTClientV8\BrivoBex\voice.</summary>
    private static string ResolveDirectory(string[] args)
    {
        foreach (string a in args)
        {
            if (a.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase))
            {
                // Quotes are stripped; an empty value falls through to later arguments or the
                // default path, and the first non-empty one wins.
                string d = a["--dir=".Length..].Trim('"');
                if (d.Length > 0)
                {
                    Directory.CreateDirectory(d);
                    return d;
                }
            }
        }

        string def = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OTClientV8", "BrivoBex", "voice");
        Directory.CreateDirectory(def);
        return def;
    }

    /// <summary>Nome da instancia unica: fixo, ou por --test-instance= para instancias de teste lado a lado.</summary>
    private static string ResolveMutexName(string[] args)
    {
        foreach (string a in args)
        {
            // For example, --test-instance=a gives DalveRel.Bridge.a; a bare --test-instance= is
            // ignored.
            if (a.StartsWith("--test-instance=", StringComparison.OrdinalIgnoreCase) && a.Length > "--test-instance=".Length)
                return "DalveRel.Bridge." + a["--test-instance=".Length..];
        }
        return "DalveRel.Bridge";
    }
}
