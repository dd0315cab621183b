using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace BOMInventoryClient.Services;

/// <summary>
/// IsActive defaults to true, so a supplier is created active unless the caller passes false.
/// </summary>
public sealed record SupplierCreateRequest(string Code, string Name, string ShortName, string ContactPerson, string ContactPhone, string ContactEmail, string Address, string BankAccount, string Website, string Remark, bool IsActive = true);
