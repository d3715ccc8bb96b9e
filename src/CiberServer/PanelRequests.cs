/*
 * Positional record types holding panel request and settings values; they run no checks on their
 * fields.
 */
namespace CiberServer;

internal record TicketCfg(string LocalName, string Footer, bool Activo);
/// <summary>
/// Record equality compares the Days array by reference, not by its contents.
/// </summary>
internal record HappyRequest(int Id, string Name, int[] Days, int FromHour, int ToHour, decimal DiscountPct);
internal record LoyaltyReq(bool Activo, int PesosPorPunto, int PuntosPremio, int MinutosPremio);
internal record BlacklistRequest(string Name, string Phone, string Reason, bool Hard);
internal record VentaLinea(int ProductId, int Qty);
