/*
 * Turns a supplier invoice file into a ScannedInvoice. JSON files are parsed directly. Images,
 * PDFs and SVGs are sent with an extraction prompt and a strict JSON schema to a responses-style
 * endpoint, and the returned text is parsed the same way. Configuration supplies the key, endpoint
 * and model, and each has a fallback. ParseInvoiceJson and its Read helpers accept missing, null,
 * string-typed or comma-decimal values and turn them into empty strings, zero or null instead of
 * throwing.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Bribefen.Domain.Models;

namespace Bribefen.Infrastructure.Services;

public sealed class InvoiceImportService
{
    /// <summary>
    /// One HttpClient is shared by every instance, so each request sets its own endpoint and bearer
    /// header on the message rather than on the client.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly IConfiguration _config;

    public InvoiceImportService(IConfiguration config) => _config = config;

    /// <summary>
    /// Chooses a path by lowercase extension: .json never touches the network, .svg is sent as
    /// text, .pdf as an input_file and anything else as an input_image. Throws
    /// FileNotFoundException for a missing file and InvalidOperationException for a missing key, a
    /// non-success status or empty output. JSON parse errors propagate unchanged.
    /// </summary>
    public async Task<ScannedInvoice> ExtractAsync(string filePath, string supplierInstructions = "")
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Fatura e skanuar nuk u gjet.", filePath);

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // A .json file is taken to already have the schema's shape, so it is parsed without
        // needing an API key.
        if (ext == ".json")
        {
            var json = await File.ReadAllTextAsync(filePath);
            return ParseInvoiceJson(json);
        }

        // The configured value wins, and the environment variable is read only when the setting is
        // missing or blank.
        var apiKey = _config["InvoiceImport:OpenAIApiKey"];
        if (string.IsNullOrWhiteSpace(apiKey))
            apiKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("OCR nuk është konfiguruar. Vendosni OPENAI_API_KEY në Windows ose InvoiceImport:OpenAIApiKey në appsettings.json.");

        var endpoint = _config["InvoiceImport:OpenAIEndpoint"];
        if (string.IsNullOrWhiteSpace(endpoint))
            endpoint = "https://api.openai.com/v1/responses";

        var model = _config["InvoiceImport:OpenAIModel"];
        if (string.IsNullOrWhiteSpace(model))
            model = "gpt-4.1-mini";

        // The prompt is always the first content part, and exactly one file part is added after it
        // below.
        var inputContent = new List<object>
        {
            new { type = "input_text", text = BuildPrompt(supplierInstructions) }
        };

        if (ext == ".svg")
        {
            // The SVG is sent as markup text rather than as an image, capped in size by
            // ReadSvgTextAsync.
            var svgText = await ReadSvgTextAsync(filePath);
            inputContent.Add(new
            {
                type = "input_text",
                text = "Fatura është në format SVG. Lexo tekstin, tabelat dhe vlerat nga ky SVG/XML. Nëse SVG përmban elemente <text>, përdori ato si burim kryesor. SVG:\n" + svgText
            });
        }
        else if (ext == ".pdf")
        {
            var bytes = await File.ReadAllBytesAsync(filePath);
            var mime = MimeFor(ext);
            // Produces a data URL such as data:application/pdf;base64,... that embeds the whole
            // file in the request body.
            var dataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            inputContent.Add(new
            {
                type = "input_file",
                filename = Path.GetFileName(filePath),
                file_data = dataUrl
            });
        }
        else
        {
            var bytes = await File.ReadAllBytesAsync(filePath);
            // For an unknown extension MimeFor throws NotSupportedException here, after the file
            // has already been read but before any request is sent.
            var mime = MimeFor(ext);
            var dataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            inputContent.Add(new
            {
                type = "input_image",
                image_url = dataUrl,
                detail = "high"
            });
        }

        // Strict json_schema output asks the service for text that matches InvoiceSchema, which is
        // the shape ParseInvoiceJson reads.
        var payload = new
        {
            model,
            input = new[] { new { role = "user", content = inputContent.ToArray() } },
            text = new { format = new { type = "json_schema", name = "purchase_invoice", strict = true, schema = InvoiceSchema() } }
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        message.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(message);
        var body = await response.Content.ReadAsStringAsync();
        // The raw response body goes into the exception message so the service's error details
        // reach the caller.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"OCR dështoi ({(int)response.StatusCode}): {body}");

        using var doc = JsonDocument.Parse(body);
        var outputText = ExtractOutputText(doc.RootElement);
        if (string.IsNullOrWhiteSpace(outputText))
            throw new InvalidOperationException("OCR nuk ktheu të dhëna të lexueshme.");

        return ParseInvoiceJson(outputText);
    }

    private static async Task<string> ReadSvgTextAsync(string filePath)
    {
        var text = await File.ReadAllTextAsync(filePath);
        // Cuts the text at 500,000 characters and appends an XML comment, so the markup may end
        // mid-element.
        if (text.Length <= 500_000) return text;
        return text[..500_000] + "\n<!-- SVG was truncated before sending to OCR because it is very large. -->";
    }

    private static string BuildPrompt(string supplierInstructions)
    {
        var defaultRules = "Lexo faturën e furnitorit dhe kthe vetëm JSON valid. Mos shpik vlera. Nëse një fushë nuk lexohet, kthe string bosh ose null. Për çdo rresht lexo barkodin nëse ekziston; barkodi është çelësi kryesor për artikullin. Artikujt në sistem hyjnë gjithmonë si PCS/copë. Nëse rreshti është pako/koli/karton, quantity është numri i pakove dhe unitsPerPackage është numri i copëve në një pako. unitPriceWithoutVat është çmimi pa TVSH për njësinë e faturës siç është shtypur. Nëse fatura jep çmim për pako, mbaje çmimin e pakos këtu; mos e pjesëto. Nëse fatura jep vetëm çmim me TVSH, vendose atë te unitPriceWithVat dhe llogarit unitPriceWithoutVat kur TVSH lexohet. Për faturat Elkos/Elkos Prishtinë, kolona Cmimi pa TVSH ka maksimum 3 shifra pas presjes; shifrat pas tyre i takojnë kolonës Rab. %, mos i bashko me çmimin. discountPercent është Rabati, extraDiscountPercent është Ex.Rabati. Skema: supplierName, supplierTaxNumber, invoiceNumber, invoiceDate(YYYY-MM-DD), totalWithVat, lines[{barcode, productCode, description, quantity, unitsPerPackage, unitPriceWithoutVat, unitPriceWithVat, discountPercent, extraDiscountPercent, vatPercent, lineTotal}].";
        // Supplier instructions are trimmed and appended after the general rules, marked as taking
        // priority over them; blank instructions leave the rules unchanged.
        return string.IsNullOrWhiteSpace(supplierInstructions)
            ? defaultRules
            : defaultRules + " Udhëzime specifike për këtë furnitor, me prioritet mbi rregullat e përgjithshme: " + supplierInstructions.Trim();
    }

    private static string MimeFor(string ext) => ext switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".pdf" => "application/pdf",
        _ => throw new NotSupportedException("Përkrahen vetëm PNG, JPG, JPEG, WEBP, GIF, PDF, SVG ose JSON.")
    };

    private static string ExtractOutputText(JsonElement root)
    {
        // A top-level output_text string is preferred. Otherwise the first string text part in any
        // output item's content is returned, and later parts are ignored. An empty result is
        // treated as a failure by the caller.
        if (root.TryGetProperty("output_text", out var directText) && directText.ValueKind == JsonValueKind.String)
            return directText.GetString() ?? "";

        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array) return "";
        foreach (var item in output.EnumerateArray())
        {
            if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) continue;
            foreach (var part in content.EnumerateArray())
                if (part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                    return text.GetString() ?? "";
        }
        return "";
    }

    private static ScannedInvoice ParseInvoiceJson(string json)
    {
        // Malformed text throws JsonException, and the document is disposed only after all values
        // are copied out.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var invoice = new ScannedInvoice
        {
            SupplierName = ReadString(root, "supplierName"),
            SupplierTaxNumber = ReadString(root, "supplierTaxNumber"),
            InvoiceNumber = ReadString(root, "invoiceNumber"),
            InvoiceDate = ReadDate(root, "invoiceDate"),
            TotalWithVat = ReadNullableDecimal(root, "totalWithVat")
        };

        // A missing or non-array lines property gives an invoice with no lines rather than an
        // error.
        if (root.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
        {
            foreach (var line in lines.EnumerateArray())
            {
                var vatPercent = ReadDecimal(line, "vatPercent");
                var unitsPerPackage = ReadUnitsPerPackage(line);
                var unitNet = ReadDecimal(line, "unitPriceWithoutVat");
                var unitWith = ReadDecimal(line, "unitPriceWithVat");
                // Falls back first to a plain unitPrice key, then derives the net price from the
                // gross price. For example, unitWith 12 and vatPercent 20 give 12 × 100 / 120 =
                // 10. If both prices are zero or VAT is zero, the net price stays 0.
                if (unitNet <= 0)
                {
                    unitNet = ReadDecimal(line, "unitPrice");
                    if (unitNet <= 0 && unitWith > 0 && vatPercent > 0)
                        unitNet = Math.Round(unitWith * 100m / (100m + vatPercent), 6);
                }

                invoice.Lines.Add(new ScannedInvoiceLine
                {
                    Barcode = ReadString(line, "barcode"),
                    ProductCode = ReadString(line, "productCode"),
                    Description = ReadString(line, "description"),
                    Quantity = ReadDecimal(line, "quantity"),
                    UnitsPerPackage = unitsPerPackage,
                    UnitPrice = unitNet,
                    UnitPriceWithVat = unitWith,
                    DiscountPercent = ReadDecimal(line, "discountPercent"),
                    ExtraDiscountPercent = ReadDecimal(line, "extraDiscountPercent"),
                    VatPercent = vatPercent,
                    LineTotal = ReadNullableDecimal(line, "lineTotal")
                });
            }
        }

        return invoice;
    }

    private static string ReadString(JsonElement element, string name)
    {
        // Missing or null gives an empty string. Numbers and other non-strings use their raw JSON
        // text, so 12 becomes "12".
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return "";

        if (value.ValueKind != JsonValueKind.String)
            return value.ToString().Trim();

        return value.GetString()?.Trim() ?? "";
    }

    private static DateTime? ReadDate(JsonElement element, string name)
    {
        var text = ReadString(element, name);
        // Parsing uses the invariant culture, and the time part is dropped. Empty or unparsable
        // text gives null.
        return DateTime.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var date) ? date.Date : null;
    }

    private static decimal ReadDecimal(JsonElement element, string name)
    {
        // An absent or unparsable value collapses to 0, so callers cannot tell it apart from a
        // real zero.
        return ReadNullableDecimal(element, name) ?? 0m;
    }

    private static decimal ReadUnitsPerPackage(JsonElement element)
    {
        var value = ReadDecimal(element, "unitsPerPackage");
        if (value <= 0) value = ReadDecimal(element, "pcsPerPackage");
        if (value <= 0) value = ReadDecimal(element, "packageQuantity");
        // Tries three alternative key names in order and keeps the first positive value. Any
        // result at or below 1 becomes 1, including an absent key, so 0.5 gives 1 and 12 gives 12.
        return value > 1 ? value : 1;
    }

    private static decimal? ReadNullableDecimal(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;

        // JSON numbers that fit a decimal are returned directly; anything else falls through to
        // text parsing.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var numeric))
            return numeric;

        var text = value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : value.ToString();

        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Spaces are removed and commas become dots before invariant parsing, so "1 234,50"
        // becomes "1234.50" and then 1234.50.
        text = text.Trim().Replace(" ", "").Replace(",", ".");

        return decimal.TryParse(
            text,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var parsed) ? parsed : null;
    }

    /// <summary>
    /// In strict mode every property must appear in required and additionalProperties must be
    /// false. Fields that may be absent use a type array that includes null.
    /// </summary>
    private static object InvoiceSchema() => new
    {
        type = "object", additionalProperties = false,
        properties = new
        {
            supplierName = new { type = "string" }, supplierTaxNumber = new { type = "string" }, invoiceNumber = new { type = "string" }, invoiceDate = new { type = new[] { "string", "null" } }, totalWithVat = new { type = new[] { "number", "null" } },
            lines = new
            {
                type = "array", items = new
                {
                    type = "object", additionalProperties = false,
                    properties = new
                    {
                        barcode = new { type = "string" }, productCode = new { type = "string" }, description = new { type = "string" }, quantity = new { type = "number" }, unitPriceWithoutVat = new { type = "number" }, unitsPerPackage = new { type = "number" }, unitPriceWithVat = new { type = "number" }, discountPercent = new { type = "number" }, extraDiscountPercent = new { type = "number" }, vatPercent = new { type = "number" }, lineTotal = new { type = new[] { "number", "null" } }
                    },
                    required = new[] { "barcode", "productCode", "description", "quantity", "unitPriceWithoutVat", "unitsPerPackage", "unitPriceWithVat", "discountPercent", "extraDiscountPercent", "vatPercent", "lineTotal" }
                }
            }
        },
        required = new[] { "supplierName", "supplierTaxNumber", "invoiceNumber", "invoiceDate", "totalWithVat", "lines" }
    };
}
