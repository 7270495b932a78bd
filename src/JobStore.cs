/*
 * Records print results by job id in a JSON file so that a job id reaching the agent twice does
 * not print twice. ClaimAsync and SaveAsync both run under a one-slot semaphore, load the
 * dictionary and rewrite the whole file. The dictionary is read from disk once and then kept in
 * memory. A caller claims a job first, owns it only when the claim returns null, and later records
 * the outcome with SaveAsync.
 */
using System.Text.Json;

namespace Bravera.BrotherAgent;

public sealed class JobStore
{
    private readonly AgentOptions options;
    private readonly SemaphoreSlim gate = new(1, 1);
    private Dictionary<string, PrintResult>? results;

    public JobStore(AgentOptions options)
    {
        this.options = options;
    }

    public async Task<PrintResult?> ClaimAsync(string jobId)
    {
        await gate.WaitAsync();
        try
        {
            var data = await LoadAsync();
            if (data.TryGetValue(jobId, out var existing))
            {
                return existing;
            }

            // The placeholder is saved before printing starts, so if the process dies mid-job, a
            // later claim finds this interrupted error instead of printing again.
            data[jobId] = PrintResult.Error(jobId, "interrupted", 0, "Une tâche portant cet identifiant a déjà démarré.");
            await PersistAsync(data);
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(PrintResult result)
    {
        await gate.WaitAsync();
        try
        {
            var data = await LoadAsync();
            data[result.JobId] = result;
            await PersistAsync(data);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<Dictionary<string, PrintResult>> LoadAsync()
    {
        // The cached dictionary is reused on every later call, so changes made to the file while
        // the store is alive are not seen.
        if (results is not null)
        {
            return results;
        }
        if (!File.Exists(options.StatePath))
        {
            return results = new Dictionary<string, PrintResult>();
        }
        try
        {
            var json = await File.ReadAllTextAsync(options.StatePath);
            return results = JsonSerializer.Deserialize<Dictionary<string, PrintResult>>(json) ?? new Dictionary<string, PrintResult>();
        }
        catch (JsonException)
        {
            // An unreadable history is not replaced by an empty one, which would let printed jobs
            // print again; it has to be removed by hand.
            throw new InvalidOperationException("L’historique des impressions est illisible. Supprime le fichier des tâches puis redémarre l’agent.");
        }
    }

    private async Task PersistAsync(Dictionary<string, PrintResult> data)
    {
        var path = options.StatePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(data));
        File.Move(temporary, path, true);
    }
}
