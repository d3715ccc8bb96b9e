/*
 * Declares immutable positional records that carry request and session data for the server. They
 * hold no logic of their own, so any checks on these values are made by the code that reads them.
 */
namespace CiberServer.Models;

// ── Role permission tweaks ──────────────────────────
internal record RolePermsRequest(
    string[]? Cajero, string[]? Encargado,
    string[]? OcultosCajero, string[]? OcultosEncargado);

// ── Cancel operation (reason) ───────────────────────
internal record AnularRequest(string Motivo);

// ── Password change ─────────────────────────────────
internal record NuevaClaveRequest(string Actual, string Nueva);

// ── Inventory count batch ───────────────────────────
internal record ConteoItem(int Id, int Contado);
/// <summary>
/// Each ConteoItem pairs an Id with its Contado count. The record itself does not merge repeated
/// Ids or reject an empty Items list.
/// </summary>
internal record ConteoRequest(List<ConteoItem> Items);

// ── Catalog CRUD ─────────────────────────────────────
internal record ProductRequest(
    string Code, string Name, string Rubro, string Subrubro,
    decimal Price, int Stock, int MinStock, string Emoji);

/// <summary>
/// Carries only a stock figure, unlike ProductRequest, which also holds the code, name, price and
/// other product fields.
/// </summary>
internal record StockRequest(int Stock);

// ── Chat ─────────────────────────────────────────────
internal record ChatSendRequest(string Text);

// ── Cash register movements ──────────────────────────
internal record CajaMovRequest(
    string Kind, decimal Amount, string Concept,
    string Method, int Branch, string Cashier);

// ── Sign-in, staff and members ───────────────────────
internal record LoginRequest(string Username, string Password);
/// <summary>
/// BranchId is nullable, so an employee can be sent without a branch.
/// </summary>
internal record EmployeeRequest(string Username, string Password, string Name, string Role, int? BranchId);
internal record BranchRequest(string Name);
internal record RegistroRequest(string Username, string Password, string Name, string Dni);
internal record RecuperarRequest(string Username);
/// <summary>
/// Unlike EmployeeRequest, EmpSession has no username or password, only Id, Name, Role and an
/// optional branch.
/// </summary>
internal record EmpSession(int Id, string Name, string Role, int? BranchId);

// ── Shop, PCs and cash register ──────────────────────
internal record VentaRequest(List<VentaLinea> Items, string Method, string ClientName);
internal record ZoneRequest(string Zone);
internal record ScreenTextRequest(string WelcomeText);
internal record ModoCajaRequest(string Modo);
/// <summary>
/// CountedCash is a decimal, like Amount and Price elsewhere, so money values avoid binary
/// floating-point rounding.
/// </summary>
internal record CajaCierreRequest(decimal CountedCash);
