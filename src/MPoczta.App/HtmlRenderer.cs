/*
 * Turns a parsed MimeMessage into the preview view model: headers formatted for display,
 * attachments named, and the body rendered as HTML. Every page gets a Content-Security-Policy that
 * allows no network loads or scripts, only data: images and fonts plus inline styles. Because of
 * that policy, inline images show only after their cid: references are rewritten into data: URIs.
 * Text-only messages are HTML-encoded inside a wrapping pre block.
 */
using MimeKit;

namespace MPoczta.App;

public static class HtmlRenderer
{
    private const string Csp =
        "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; font-src data:; form-action 'none'; base-uri 'none'\">";
    private const string BaseStyle = "<style>body{font-family:'Segoe UI',sans-serif;font-size:14px;margin:12px;word-wrap:break-word}</style>";
    private const int MaxInlineImageBytes = 5 * 1024 * 1024; // ponad ten rozmiar nie trafia do data: URI

    public static PreviewVm BuildPreview(MimeMessage msg)
    {
        var atts = msg.Attachments.Select(a => new AttachmentVm(a, AttachmentName(a))).ToList();
        var culture = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        return new PreviewVm
        {
            Subject = string.IsNullOrWhiteSpace(msg.Subject) ? "(bez tematu)" : msg.Subject,
            From = string.Join(", ", msg.From.Mailboxes.Select(Format)),
            To = string.Join(", ", msg.To.Mailboxes.Select(Format)),
            DateText = msg.Date == DateTimeOffset.MinValue ? "" : msg.Date.LocalDateTime.ToString("f", culture),
            Html = BuildHtml(msg),
            Attachments = atts,
        };
    }

    private static string Format(MailboxAddress m)
        => string.IsNullOrEmpty(m.Name) ? m.Address : $"{m.Name} <{m.Address}>";

    /// <summary>
    /// Falls back to a fixed .eml name for attached messages and to a generic label for any other
    /// part without a file name.
    /// </summary>
    private static string AttachmentName(MimeEntity e)
        => e is MimePart part && !string.IsNullOrEmpty(part.FileName)
            ? part.FileName
            : e is MessagePart ? "wiadomosc.eml" : "załącznik";

    public static string BuildHtml(MimeMessage msg)
    {
        string? html = msg.HtmlBody;
        if (!string.IsNullOrWhiteSpace(html))
            return Csp + "<meta charset=\"utf-8\">" + BaseStyle + ReplaceCid(html, msg);
        string text = msg.TextBody ?? "";
        return Csp + "<meta charset=\"utf-8\">" + BaseStyle +
               "<pre style=\"white-space:pre-wrap;font-family:'Segoe UI',sans-serif\">" +
               System.Net.WebUtility.HtmlEncode(text) + "</pre>";
    }

    // cid: → inline data: URI.
    private static string ReplaceCid(string html, MimeMessage msg)
    {
        // Only parts with a Content-ID and an image media type are inlined; each one replaces
        // every matching reference in the HTML.
        foreach (var part in msg.BodyParts.OfType<MimePart>())
        {
            if (string.IsNullOrEmpty(part.ContentId) ||
                !part.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase))
                continue;
            using var ms = new MemoryStream();
            part.Content?.DecodeTo(ms);
            // Measured after decoding, so the 5,242,880-byte limit applies to the raw image; a
            // larger image keeps its cid: reference, which the policy then blocks.
            if (ms.Length > MaxInlineImageBytes) continue;
            string uri = $"data:{part.ContentType.MimeType};base64,{Convert.ToBase64String(ms.ToArray())}";
            // The Content-ID is regex-escaped so characters such as "." or "+" match literally, and
            // must end where the URL ends, so a shorter id does not match the start of a longer one;
            // the match ignores case.
            html = System.Text.RegularExpressions.Regex.Replace(
                html, "cid:" + System.Text.RegularExpressions.Regex.Escape(part.ContentId) + "(?=[\"'\\s)>]|$)",
                uri, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        return html;
    }
}
