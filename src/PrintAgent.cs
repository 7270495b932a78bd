/*
 * Defines the JSON shapes of a print job: a manifest that carries a label profile and a list of
 * label records, and the result sent back after printing, with each property given its own
 * snake_case name. A simulated printer adapter reads such a manifest and builds its answer through
 * the result's two factory methods. The adapter decides readiness and print outcome separately,
 * each from the current environment.
 */
using System.Text.Json.Serialization;

namespace Bravera.BrotherAgent;

/// <summary>
/// LabelKind defaults to "item" when the constructor is called or the record is deserialized
/// without it.
/// </summary>
public sealed record PrintManifest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("job_id")] string JobId,
    [property: JsonPropertyName("event_id")] int EventId,
    [property: JsonPropertyName("issued_at")] long IssuedAt,
    [property: JsonPropertyName("expires_at")] long ExpiresAt,
    [property: JsonPropertyName("profile")] LabelProfile Profile,
    [property: JsonPropertyName("labels")] IReadOnlyList<LabelData> Labels,
    [property: JsonPropertyName("label_kind")] string LabelKind = "item");

public sealed record LabelProfile(
    [property: JsonPropertyName("profile_id")] string ProfileId,
    [property: JsonPropertyName("printer_model")] string PrinterModel,
    [property: JsonPropertyName("media_width_mm")] double MediaWidthMm,
    [property: JsonPropertyName("label_length_mm")] double LabelLengthMm,
    [property: JsonPropertyName("resolution_dpi")] int ResolutionDpi,
    [property: JsonPropertyName("template_filename")] string TemplateFilename);

/// <summary>
/// Every field defaults to an empty string, so a label can be built with only the values it needs;
/// ContainerIndex is text, not a number.
/// </summary>
public sealed record LabelData(
    [property: JsonPropertyName("item_code")] string ItemCode = "",
    [property: JsonPropertyName("qr_value")] string QrValue = "",
    [property: JsonPropertyName("title")] string Title = "",
    [property: JsonPropertyName("price")] string Price = "",
    [property: JsonPropertyName("sizing")] string Sizing = "",
    [property: JsonPropertyName("color")] string Color = "",
    [property: JsonPropertyName("brand")] string Brand = "",
    [property: JsonPropertyName("description")] string Description = "",
    [property: JsonPropertyName("seller_code")] string SellerCode = "",
    [property: JsonPropertyName("seller_name")] string SellerName = "",
    [property: JsonPropertyName("container_index")] string ContainerIndex = "");

/// <summary>
/// Status is free text: Printed sets "printed", while Error passes through whatever status the
/// caller supplies, as the fake adapter does with its mode value.
/// </summary>
public sealed record PrintResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("printed_count")] int PrintedCount,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("job_id")] string JobId)
{
    /// <summary>
    /// The fake adapter passes the manifest's label count, so a manifest with 3 labels yields
    /// printed_count 3.
    /// </summary>
    public static PrintResult Printed(string jobId, int count) =>
        new("printed", count, "Impression terminée.", jobId);

    /// <summary>
    /// Unlike Printed, the caller picks both status and count; the fake adapter passes 0 here.
    /// </summary>
    public static PrintResult Error(string jobId, string status, int count, string message) =>
        new(status, count, message, jobId);

}

/// <summary>
/// Simulated printer for testing without hardware. Both readiness and print outcome come from the
/// BRAVERA_FAKE_RESULT environment variable.
/// </summary>
public sealed class FakePrinterAdapter : IPrinterAdapter
{
    public Task<AgentPrinterStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // An unset BRAVERA_FAKE_RESULT counts as "printed", so the fake reports ready by default.
        // Values other than "printed" and "paper_empty" all map to printer_unavailable.
        var mode = Environment.GetEnvironmentVariable("BRAVERA_FAKE_RESULT") ?? "printed";
        var status = mode switch
        {
            "printed" => new AgentPrinterStatus("ready", "Étiqueteuse connectée"),
            "paper_empty" => new AgentPrinterStatus("paper_empty", "Rouleau incompatible, absent ou épuisé"),
            _ => new AgentPrinterStatus("printer_unavailable", "Étiqueteuse indisponible"),
        };
        // Both methods finish synchronously through Task.FromResult and never look at the
        // cancellation token.
        return Task.FromResult(status);
    }

    public Task<PrintResult> PrintAsync(PrintManifest manifest, CancellationToken cancellationToken)
    {
        // The mode is read again on each call, not cached, so changing BRAVERA_FAKE_RESULT between
        // a status check and a print can make the two disagree.
        var mode = Environment.GetEnvironmentVariable("BRAVERA_FAKE_RESULT") ?? "printed";
        // Any mode other than "printed", such as "paper_empty" or an unknown value like "jam",
        // becomes the result status verbatim, so a failed print can report "jam" where
        // GetStatusAsync would have said printer_unavailable.
        return Task.FromResult(mode == "printed"
            ? PrintResult.Printed(manifest.JobId, manifest.Labels.Count)
            : PrintResult.Error(manifest.JobId, mode, 0, "Résultat simulé par le faux adaptateur."));
    }
}
