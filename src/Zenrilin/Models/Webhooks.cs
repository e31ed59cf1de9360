using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
  /// <summary>
  /// A webhook request ready to send: where, how, and the body with the record's values filled
  /// in.
  /// </summary>
  public class WebhookPayload
  {
    public string AppId { get; set; }
    public string UserEmail { get; set; }
    public string WebhookName { get; set; }
    public string Url { get; set; }
    public WebhookMethod Method { get; set; }
    public List<WebhookHeader> Headers { get; set; } = new();
    public string FilledInBody { get; set; }

    /// <summary>
    /// The body is the webhook's template with each {{FieldName}} replaced by the record's value
    /// of that field (as the client formats it); without a template, a JSON object of every
    /// field's value.
    /// </summary>
    public static WebhookPayload Build(string appId, string userEmail, Webhook webhook, List<Field> fields, Cell[] cells)
    {
      fields ??= new List<Field>();
      object Value(int i) => cells != null && i < cells.Length ? cells[i]?.RawValue : null;
      string Text(int i) => cells != null && i < cells.Length ? cells[i]?.FormattedValue ?? Convert.ToString(cells[i]?.RawValue, CultureInfo.InvariantCulture) ?? "" : "";

      string body = string.IsNullOrEmpty(webhook.Body)
        ? Newtonsoft.Json.JsonConvert.SerializeObject(fields.Select((f, i) => (f.FieldName, Value: Value(i))).ToDictionary(p => p.FieldName, p => p.Value))
        : Regex.Replace(webhook.Body, @"\{\{\s*([^}]+?)\s*\}\}", m =>
          {
            int i = fields.FindIndex(f => string.Equals(f.FieldName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? m.Value : Text(i);
          });

      return new WebhookPayload
      {
        AppId = appId,
        UserEmail = userEmail,
        WebhookName = webhook.Name,
        Url = webhook.Url,
        Method = webhook.Method,
        Headers = webhook.Headers ?? new(),
        FilledInBody = body
      };
    }
  }

  /// <summary>
  /// How a webhook request went: the answer's status and body, or why it could not be sent.
  /// </summary>
  public class WebhookResult
  {
    public bool Success { get; set; }
    public int StatusCode { get; set; }
    public string ResponseBody { get; set; }
    public string ErrorMessage { get; set; }
    public string RequestBody { get; set; }
  }

  public class WebhookService : IWebhookService
  {
    private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<WebhookResult> SendWebhookAsync(WebhookPayload payload)
    {
      try
      {
        using var request = new HttpRequestMessage(new HttpMethod(payload.Method.ToString()), payload.Url);
        if (payload.Method != WebhookMethod.GET)
          request.Content = new StringContent(payload.FilledInBody ?? "", Encoding.UTF8, "application/json");
        foreach (var header in payload.Headers)
        {
          if (!request.Headers.TryAddWithoutValidation(header.Name, header.Value))
            request.Content?.Headers.TryAddWithoutValidation(header.Name, header.Value);
        }
        using var response = await httpClient.SendAsync(request);
        return new WebhookResult { Success = response.IsSuccessStatusCode, StatusCode = (int)response.StatusCode, ResponseBody = await response.Content.ReadAsStringAsync() };
      }
      catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
      {
        return new WebhookResult { Success = false, ErrorMessage = e.Message };
      }
    }
  }

  /// <summary>
  /// Webhooks waiting to be sent. Like the email queue it holds at most 1000 and drops the oldest.
  /// </summary>
  public class WebhookQueue : IWebhookQueue
  {
    private readonly Channel<WebhookPayload> queue = Channel.CreateBounded<WebhookPayload>(new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropOldest });

    public async Task EnqueueAsync(WebhookPayload payload) => await queue.Writer.WriteAsync(payload);

    public IAsyncEnumerable<WebhookPayload> ReadAllAsync(CancellationToken cancellationToken) => queue.Reader.ReadAllAsync(cancellationToken);
  }

  /// <summary>
  /// Sends the queued webhooks one by one; a failed one is logged and dropped.
  /// </summary>
  public class WebhookBackgroundService(IWebhookQueue queue, IWebhookService webhookService, ILogger<WebhookBackgroundService> logger) : BackgroundService
  {
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
      try
      {
        await foreach (var payload in queue.ReadAllAsync(stoppingToken))
        {
          var result = await webhookService.SendWebhookAsync(payload);
          if (!result.Success)
            logger.LogError("[{Operation}] webhook {WebhookName} of app {AppId} failed: {StatusCode} {ErrorMessage}", "SendWebhook", payload.WebhookName, payload.AppId, result.StatusCode, result.ErrorMessage);
        }
      }
      catch (OperationCanceledException)
      {
      }
    }
  }

  /// <summary>
  /// The webhooks a form or sheet fires when one of its records is created, changed or deleted.
  /// </summary>
  public static class WebhookUtils
  {
    /// <summary>
    /// Puts the identity the database gave a new record into its cells, so the create webhooks
    /// send it.
    /// </summary>
    public static void PatchIdentityColumnValue(List<Webhook> webhooks, Query query, string identityColumn, Cell[] cellValues, string identity)
    {
      if (webhooks is not { Count: > 0 } || string.IsNullOrEmpty(identityColumn) || cellValues == null || query.Fields == null)
        return;
      string alias = query.QueryBuilderData?.Tables?.FirstOrDefault()?.Fields?.FirstOrDefault(f => f.Name == identityColumn)?.Alias ?? identityColumn;
      int index = query.Fields.FindIndex(f => f.FieldName == alias);
      if (index >= 0 && index < cellValues.Length)
        cellValues[index] = new Cell { RawValue = identity, FormattedValue = identity };
    }

    public static Task InvokeCreateWebhooks(string appId, string userEmail, IWebhookQueue queue, Form form, Query query, SheetDataInsert data, ILogger logger = null) =>
      Invoke(appId, userEmail, queue, form.Webhooks, query, data.CellValues, w => w.OnCreate || !(w.OnUpdate || w.OnDelete), null, logger);

    public static Task InvokeCreateWebhooks(string appId, string userEmail, IWebhookQueue queue, Sheet sheet, Query query, SheetDataInsert data, ILogger logger = null) =>
      Invoke(appId, userEmail, queue, sheet.Webhooks, query, data.CellValues, w => w.OnCreate || !(w.OnUpdate || w.OnDelete), null, logger);

    public static Task InvokeUpdateWebhooks(string appId, string userEmail, IWebhookQueue queue, Form form, Query query, SheetDataUpdate data, ILogger logger = null) =>
      Invoke(appId, userEmail, queue, form.Webhooks, query, data.CellValues, w => w.OnUpdate, data, logger);

    public static Task InvokeUpdateWebhooks(string appId, string userEmail, IWebhookQueue queue, Sheet sheet, Query query, SheetDataUpdate data, ILogger logger = null) =>
      Invoke(appId, userEmail, queue, sheet.Webhooks, query, data.CellValues, w => w.OnUpdate, data, logger);

    public static Task InvokeDeleteWebhooks(string appId, string userEmail, IWebhookQueue queue, Form form, Query query, SheetDataDelete data, ILogger logger = null) =>
      Invoke(appId, userEmail, queue, form.Webhooks, query, data.CellValues, w => w.OnDelete, null, logger);

    public static Task InvokeDeleteWebhooks(string appId, string userEmail, IWebhookQueue queue, Sheet sheet, Query query, SheetDataDelete data, ILogger logger = null) =>
      Invoke(appId, userEmail, queue, sheet.Webhooks, query, data.CellValues, w => w.OnDelete, null, logger);

    /// <summary>
    /// Queues each enabled webhook for the event whose condition holds for the record, or, for
    /// an update without a condition, one of whose trigger fields changed. Never throws: the
    /// record is already saved.
    /// </summary>
    private static async Task Invoke(string appId, string userEmail, IWebhookQueue queue, List<Webhook> webhooks, Query query, Cell[] cells,
      Func<Webhook, bool> forEvent, SheetDataUpdate update, ILogger logger)
    {
      foreach (var webhook in (webhooks ?? new()).Where(w => w.Enabled && forEvent(w)))
      {
        try
        {
          if (webhook.Condition != null ? !Matches(webhook.Condition, query, cells) : update != null && !TriggerFieldChanged(webhook, update))
            continue;
          await queue.EnqueueAsync(WebhookPayload.Build(appId, userEmail, webhook, query.Fields, cells));
        }
        catch (Exception e)
        {
          logger?.LogError(e, "[{Operation}] webhook {WebhookName} of app {AppId} was not queued", "InvokeWebhooks", webhook.Name, appId);
        }
      }
    }

    private static bool TriggerFieldChanged(Webhook webhook, SheetDataUpdate update)
    {
      if (webhook.TriggerFields is not { Count: > 0 } || update.Fields == null)
        return true;
      for (int i = 0; i < update.Fields.Length; i++)
      {
        bool trigger = webhook.TriggerFields.Contains(update.Fields[i].Alias) || webhook.TriggerFields.Contains(update.Fields[i].Name);
        if (trigger && !Equals(Convert.ToString(update.OldValues?.ElementAtOrDefault(i), CultureInfo.InvariantCulture), Convert.ToString(update.Values?.ElementAtOrDefault(i), CultureInfo.InvariantCulture)))
          return true;
      }
      return false;
    }

    private static bool Matches(Criterion criterion, Query query, Cell[] cells)
    {
      if (criterion is CompoundCriterion compound)
      {
        var children = compound.ChildCriteria ?? new List<Criterion>();
        return children.Count == 0 || (compound.Type == CompoundCriterionType.Any ? children.Any(c => Matches(c, query, cells)) : children.All(c => Matches(c, query, cells)));
      }
      int index = query.Fields?.FindIndex(f => f.FieldName == criterion.FieldAlias) ?? -1;
      object value = index >= 0 && cells != null && index < cells.Length ? cells[index]?.RawValue : null;
      string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
      var operands = (criterion.Values ?? new()).Select(v => v is CriterionObjectValue o ? Convert.ToString(o.Value, CultureInfo.InvariantCulture) ?? "" : v.ToString()).ToList();
      int Compare(string other) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double a) && double.TryParse(other, NumberStyles.Float, CultureInfo.InvariantCulture, out double b)
        ? a.CompareTo(b) : string.Compare(text, other, StringComparison.OrdinalIgnoreCase);
      string first = operands.FirstOrDefault() ?? "";
      return criterion.Operator switch
      {
        CriterionOperator.Equals => Compare(first) == 0,
        CriterionOperator.NotEquals => Compare(first) != 0,
        CriterionOperator.GreaterThan => Compare(first) > 0,
        CriterionOperator.GreaterThanEquals => Compare(first) >= 0,
        CriterionOperator.LessThan => Compare(first) < 0,
        CriterionOperator.LessThanEquals => Compare(first) <= 0,
        CriterionOperator.Between => operands.Count > 1 && Compare(operands[0]) >= 0 && Compare(operands[1]) <= 0,
        CriterionOperator.NotBetween => !(operands.Count > 1 && Compare(operands[0]) >= 0 && Compare(operands[1]) <= 0),
        CriterionOperator.InList => operands.Any(o => Compare(o) == 0),
        CriterionOperator.NotInList => !operands.Any(o => Compare(o) == 0),
        CriterionOperator.StartsWith => text.StartsWith(first, StringComparison.OrdinalIgnoreCase),
        CriterionOperator.NotStartsWith => !text.StartsWith(first, StringComparison.OrdinalIgnoreCase),
        CriterionOperator.Contains => text.Contains(first, StringComparison.OrdinalIgnoreCase),
        CriterionOperator.NotContains => !text.Contains(first, StringComparison.OrdinalIgnoreCase),
        CriterionOperator.IsNull => value == null,
        CriterionOperator.IsNotNull => value != null,
        CriterionOperator.IsEmpty => text.Length == 0,
        CriterionOperator.IsNotEmpty => text.Length > 0,
        CriterionOperator.isTrue => value is true || text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase),
        CriterionOperator.IsFalse => !(value is true || text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)),
        _ => false
      };
    }
  }
}
