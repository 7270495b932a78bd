/*
 * Drives a Brother label printer through late-bound b-PAC COM objects to report printer status and
 * print batches of labels from P-touch templates. Both public methods run their blocking COM work
 * on a thread-pool task and turn every outcome into a status code rather than letting exceptions
 * escape. Printing opens the template chosen for the manifest's label kind, fills named template
 * objects per label through SetText and prints each label inside one StartPrint/EndPrint job. Each
 * COM object a method creates is released in its finally block.
 */
using System.Runtime.InteropServices;

namespace Bravera.BrotherAgent;

/// <summary>
/// Brother QL-1100 adapter for Windows using b-PAC / P-touch Template.
/// Uses dynamic COM instead of the bpac Interop assembly.
/// </summary>
public sealed class BpacPrinterAdapter : IPrinterAdapter
{
    /// <summary>
    /// Maps the field keys used by the product-label branch to the object names expected in the
    /// template; changing a value here retargets which template object receives that field.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ObjectNames =
        new Dictionary<string, string>
        {
            ["item_code"]  = "item_code",
            ["qr_code"]    = "qr_code",
            ["title"]      = "title",
            ["price"]      = "price",
            ["sizing"]     = "sizing",
            ["color"]      = "color",
            ["brand"]      = "brand",
            ["description"]= "description",
        };

    /// <summary>
    /// Supplies the printer name and template paths read on every call.
    /// </summary>
    private AgentOptions _options;

    public BpacPrinterAdapter(AgentOptions options)
    {
        _options = options;
    }

    public Task<AgentPrinterStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // The token passed to Task.Run only stops the task from starting; once running, the status
        // check is not interrupted.
        return Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows())
            {
                return new AgentPrinterStatus("printer_unavailable", "b-PAC nécessite Windows");
            }

            // Status requires only the file at TemplatePath to exist, without opening it.
            if (!File.Exists(_options.TemplatePath))
            {
                return new AgentPrinterStatus("printer_unavailable", "Modèle P-touch introuvable");
            }

            // A null type here means the bpac.Printer ProgID is not registered on this machine.
            var printerType = Type.GetTypeFromProgID("bpac.Printer");
            if (printerType is null)
            {
                return new AgentPrinterStatus("printer_unavailable", "b-PAC n’est pas installé");
            }

            dynamic? printer = null;
            try
            {
                printer = Activator.CreateInstance(printerType);
                // A null instance counts as offline; any COM failure or a non-bool result from the
                // cast falls to the catch below.
                return printer is not null && (bool)printer.IsPrinterOnline(_options.PrinterName)
                    ? new AgentPrinterStatus("ready", "Étiqueteuse connectée")
                    : new AgentPrinterStatus("printer_unavailable", "Étiqueteuse absente ou hors ligne");
            }
            catch
            {
                return new AgentPrinterStatus("printer_unavailable", "Étiqueteuse indisponible");
            }
            finally
            {
                if (printer is not null)
                {
                    // Release failures are ignored so cleanup never replaces the status already
                    // returned.
                    try { Marshal.FinalReleaseComObject(printer); } catch { }
                }
            }
        }, cancellationToken);
    }

    public Task<PrintResult> PrintAsync(PrintManifest manifest, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows())
            {
                return PrintResult.Error(manifest.JobId, "printer_unavailable",
                    0, "b-PAC nécessite Windows.");
            }

            // The template depends on LabelKind, so each label kind can use its own layout file.
            var templatePath = _options.TemplatePathFor(manifest.LabelKind);
            if (!File.Exists(templatePath))
            {
                return PrintResult.Error(manifest.JobId, "failed",
                    0, "Modèle P-touch " + Path.GetFileName(templatePath) + " introuvable.");
            }

            var documentType = Type.GetTypeFromProgID("bpac.Document");
            if (documentType is null)
            {
                return PrintResult.Error(manifest.JobId, "printer_unavailable",
                    0, "b-PAC n’est pas installé.");
            }

            dynamic? document = null;
            dynamic? printer = null;
            // Counts labels already sent, so every error result reports how many were printed
            // before the failure.
            var printed = 0;

            try
            {
                // Pre-check online
                var printerType = Type.GetTypeFromProgID("bpac.Printer");
                if (printerType is not null)
                {
                    printer = Activator.CreateInstance(printerType);
                    // If bpac.Printer is not registered, this online check is skipped and printing
                    // goes ahead.
                    if (printer is not null && !(bool)printer.IsPrinterOnline(_options.PrinterName))
                    {
                        return PrintResult.Error(manifest.JobId, "printer_unavailable",
                            0, "Brother QL-1100 hors ligne.");
                    }
                }

                document = Activator.CreateInstance(documentType)
                           ?? throw new InvalidOperationException("Impossible de créer le composant b-PAC.");

                // Path.GetFullPath resolves a relative template path against the process's current
                // directory before it is handed to the COM object.
                if (!(bool)document.Open(Path.GetFullPath(templatePath)))
                {
                    throw new InvalidOperationException("Le modèle P-touch ne peut pas être ouvert.");
                }

                document.SetPrinter(_options.PrinterName, false);
                // Every label below goes into this single print job, named with the job id.
                document.StartPrint("Bravera " + manifest.JobId, 0);

                foreach (var label in manifest.Labels)
                {
                    // Checked before each label, so a cancel stops between labels and the catch
                    // reports the labels already printed as interrupted.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Container labels fill seller fields by their literal object names instead of
                    // going through ObjectNames.
                    if (manifest.LabelKind == "seller_container")
                    {
                        SetText(document, "qr_code", label.QrValue);
                        SetText(document, "seller_code", label.SellerCode!);
                        SetText(document, "seller_name", label.SellerName!);
                        SetText(document, "container_index", label.ContainerIndex!);
                        document.PrintOut(1, 0);
                        printed++;
                    }
                    else
                    {
                        SetText(document, ObjectNames["item_code"],  label.ItemCode);
                        SetText(document, ObjectNames["qr_code"],    label.QrValue);
                        SetText(document, ObjectNames["title"],      label.Title);
                        SetText(document, ObjectNames["price"],      label.Price);
                        SetText(document, ObjectNames["sizing"],     label.Sizing);
                        SetText(document, ObjectNames["color"],      label.Color);
                        SetText(document, ObjectNames["brand"],      label.Brand);
                        SetText(document, ObjectNames["description"],label.Description);
                        document.PrintOut(1, 0);
                        printed++;
                    }
                }

                document.EndPrint();

                // The error code is read only after EndPrint; a non-zero value yields failed, for
                // example code 3 gives "Erreur b-PAC 3." while still reporting all printed labels.
                int errorCode = Convert.ToInt32(document.ErrorCode);
                if (errorCode != 0)
                {
                    return PrintResult.Error(manifest.JobId, "failed", printed,
                        string.Format("Erreur b-PAC {0}.", errorCode));
                }

                return PrintResult.Printed(manifest.JobId, printed);
            }
            catch (OperationCanceledException)
            {
                return PrintResult.Error(manifest.JobId, "interrupted", printed,
                    "Tâche interrompue.");
            }
            catch (Exception ex)
            {
                // Classifies the error by keywords in the lower-cased message, checking paper
                // words first: "Printer out of paper" becomes paper_empty, while a COMException
                // with neither kind of keyword becomes printer_unavailable.
                var message = ex.Message.ToLowerInvariant();
                var code = message.Contains("paper") || message.Contains("media")
                           || message.Contains("roll") || message.Contains("papier")
                           || message.Contains("rouleau")
                    ? "paper_empty"
                    : message.Contains("printer") || message.Contains("imprimante")
                      || ex is COMException
                        ? "printer_unavailable"
                        : "failed";

                return PrintResult.Error(manifest.JobId, code,
                    printed, "Erreur b-PAC. Vérifie l’imprimante, le rouleau et le pilote.");
            }
            finally
            {
                if (document is not null)
                {
                    // The template is closed before the COM reference is released, each step in
                    // its own try so one failure does not skip the other.
                    try { document.Close(); } catch { }
                    try { Marshal.FinalReleaseComObject(document); } catch { }
                }

                if (printer is not null)
                {
                    try { Marshal.FinalReleaseComObject(printer); } catch { }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Throws when the template has no object with this name; in PrintAsync the message contains
    /// none of the keywords, so a missing "price" object ends the job as failed.
    /// </summary>
    private static void SetText(dynamic document, string objectName, string value)
    {
        var transferObject = document.GetObject(objectName);
        if (transferObject is null)
        {
            throw new InvalidOperationException("Objet P-touch absent : " + objectName);
        }
        transferObject.Text = value;
    }
}
