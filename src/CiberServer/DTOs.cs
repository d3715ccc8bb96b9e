/*
 * Declares immutable positional records that carry request and configuration data; values are set
 * through each constructor and records compare by value.
 */
namespace CiberServer;

// Expense
internal record ExpenseRequest(string Date, string Rubro, string Concept, decimal Amount, string LoadedBy,
    bool IsWithdrawal, string Supplier, string InvoiceNumber, List<InvoiceItem> Items, bool UpdateStock,
    string Method, string FromCaja);

/// <summary>
/// Hours and Price are decimal, so fractional amounts are stored exactly rather than as binary
/// floating point.
/// </summary>
internal record BirthdayTypeRequest(int Id, string Name, decimal Hours, string Includes, int Capacity, decimal Price);

internal record PackRequest(int Id, string Name, int Minutes, decimal Price, string Kind);

internal record LoyaltyCfg(bool Activo, int PesosPorPunto, int PuntosPremio, int MinutosPremio);

internal record GoalsCfg(bool Activo, decimal Dia, decimal Semana, decimal Mes, string Premio);
