// Stand-in for the CalvaZo REST API: a small working replacement that keeps balances and
// transactions in memory, seeded from accounts.json at every start. Not the real service.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!
    .ToDictionary(account => account.Contact.ID);
var transactions = new Dictionary<Guid, Transaction>();
var gate = new object();

IResult Error(int httpStatus, int errorCode, string message) =>
    Results.Json(new { ErrorCode = errorCode, Message = message }, statusCode: httpStatus);

// The caller is "Basic base64(account:program)": the account must exist and belong to that program.
IResult? Authorize(HttpRequest request, out Account account)
{
    account = null!;
    string[] credentials = [];
    if (AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header) && header.Scheme == "Basic" && header.Parameter != null)
    {
        try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2); }
        catch (FormatException) { }
    }
    if (credentials.Length != 2) return Error(401, 1, "Missing or unreadable credentials");
    if (!accounts.TryGetValue(credentials[0], out account!)) return Error(404, 4, $"Account {credentials[0]} not found");
    if (account.Program != credentials[1]) return Error(401, 1, $"Account {credentials[0]} is not in program {credentials[1]}");
    return null;
}

app.MapGet("api/accounts/info", (HttpRequest request) =>
{
    if (Authorize(request, out var account) is { } refused) return refused;
    lock (gate)
    {
        var info = JsonSerializer.SerializeToNode(account.Contact)!.AsObject();
        info["PointBalance"] = account.PointBalance;
        return Results.Json(info);
    }
});

app.MapGet("api/accounts/demographics", (HttpRequest request) =>
    Authorize(request, out var account) ?? Results.Json(account.Contact));

app.MapGet("api/accounts/balance", (HttpRequest request) =>
{
    if (Authorize(request, out var account) is { } refused) return refused;
    lock (gate) return Results.Json(new { account.PointBalance });
});

app.MapPut("api/accounts/redeem", (HttpRequest request, RedeemPointsRequest body) =>
{
    if (Authorize(request, out var account) is { } refused) return refused;
    lock (gate)
    {
        if (body.Amount <= 0) return Error(400, 6, "Amount must be above 0");
        if (body.Amount > account.PointBalance) return Error(400, 2, $"Insufficient points: balance {account.PointBalance}, requested {body.Amount}");
        account.PointBalance -= body.Amount;
        var id = Guid.NewGuid();
        transactions[id] = new Transaction(account.Contact.ID, body.Amount, null, body.InvoiceNumber, body.OrderNumber, body.TransactionCode);
        return Results.Json(new { TransactionExecutionId = id });
    }
});

app.MapPut("api/accounts/return", (HttpRequest request, ReturnPointsRequest body) =>
{
    if (Authorize(request, out var account) is { } refused) return refused;
    lock (gate)
    {
        if (!transactions.TryGetValue(body.OriginalTransactionExecutionId, out var original) || original.Original != null || original.AccountId != account.Contact.ID)
            return Error(400, 6, $"Transaction {body.OriginalTransactionExecutionId} is not a withdrawal of account {account.Contact.ID}");
        var returnable = original.Amount - transactions.Values.Where(t => t.Original == body.OriginalTransactionExecutionId).Sum(t => t.Amount);
        if (body.Amount <= 0 || body.Amount > returnable) return Error(400, 6, $"Amount must be above 0 and at most {returnable}");
        account.PointBalance += body.Amount;
        var id = Guid.NewGuid();
        transactions[id] = new Transaction(account.Contact.ID, body.Amount, body.OriginalTransactionExecutionId, body.InvoiceNumber, body.OrderNumber, body.TransactionCode);
        return Results.Json(new { TransactionExecutionId = id });
    }
});

app.Run();

record Contact(string ID, string FirstName, string MiddleName, string LastName, string Email, string PhoneNumber,
    string Address1, string Address2, string City, string RegionCode, string PostalCode, string CountryCode);

class Account
{
    public string Program { get; set; } = "";
    public decimal PointBalance { get; set; }
    public Contact Contact { get; set; } = null!;
}

// A withdrawal has no Original; a return names the withdrawal it gives back.
record Transaction(string AccountId, decimal Amount, Guid? Original, string? InvoiceNumber, long OrderNumber, string? TransactionCode);

record RedeemPointsRequest(decimal Amount, string? InvoiceNumber, long OrderNumber, string? TransactionCode);

record ReturnPointsRequest(decimal Amount, string? InvoiceNumber, Guid OriginalTransactionExecutionId, long OrderNumber, string? TransactionCode);
