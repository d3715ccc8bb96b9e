// ------------------ DTOs ------------------

internal record MemberCreate(string Username, string Password, string Name, string Phone);

/// <summary>
/// Positional record, so two instances with equal PackId and Method compare equal.
/// </summary>
internal record RecargaRequest(int PackId, string Method);

internal record ResetPassRequest(string Password);

internal record IniciarMiembroRequest(int MemberId);

/// <summary>
/// Cost and IvaPct are decimal, so base-ten amounts are stored exactly, without binary
/// floating-point rounding.
/// </summary>
internal record InvoiceItem(int ProductId, string Code, string Product, int Qty, decimal Cost, decimal IvaPct);
