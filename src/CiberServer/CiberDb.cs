using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CiberServer;

public class CiberDb(DbContextOptions<CiberDb> options) : DbContext(options)
{
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<PcConfig> PcConfigs => Set<PcConfig>();
    public DbSet<Pack> Packs => Set<Pack>();
    public DbSet<Articulo> Articulos => Set<Articulo>();
    public DbSet<WakeSchedule> WakeSchedules => Set<WakeSchedule>();
    public DbSet<ShutdownSchedule> ShutdownSchedules => Set<ShutdownSchedule>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmpToken> EmpTokens => Set<EmpToken>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Member> Members => Set<Member>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<HappyHour> HappyHours => Set<HappyHour>();
    public DbSet<BlacklistEntry> Blacklist => Set<BlacklistEntry>();
    public DbSet<BirthdayType> BirthdayTypes => Set<BirthdayType>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<CajaClose> CajaCloses => Set<CajaClose>();
}

// Sesión de una PC: la abre y actualiza /heartbeat, la cierra Heartbeat cuando la PC deja de avisar.
public class Session
{
    public int Id { get; set; }
    public string PcName { get; set; } = "";
    public bool Locked { get; set; }
    public int SecondsUsed { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime LastSeenAt { get; set; }
    public DateTime? ClosedAt { get; set; }
}

public class PcConfig
{
    /// <summary>
    /// Rows are looked up by PcName; SetZone creates one with only the name and zone when the PC
    /// has none.
    /// </summary>
    public int Id { get; set; }
    public string PcName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? BackgroundUrl { get; set; }
    public string? WelcomeText { get; set; }
    public string? IconPath { get; set; }
    public int Puesto { get; set; }
    public int CiberId { get; set; }
    public string Zone { get; set; } = "";
}

public class Pack
{
    /// <summary>
    /// A string key that EF does not generate, so it must be filled in before saving.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Minutes { get; set; }
    public decimal Price { get; set; }
}

public class Articulo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int Orden { get; set; }
}

public class WakeSchedule
{
    public int Id { get; set; }
    public string PcName { get; set; } = "";
    public string WakeTime { get; set; } = "";
}

public class ShutdownSchedule
{
    public int Id { get; set; }
    public string PcName { get; set; } = "";
    public string ShutdownTime { get; set; } = "";
}

public class Employee
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    /// <summary>
    /// Base64 hash and salt from Pw.Make; both are needed to check a password.
    /// </summary>
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// New employees start as "cajero", active, and forced to change their password.
    /// </summary>
    public string Role { get; set; } = "cajero";
    public int? BranchId { get; set; }
    public bool Active { get; set; } = true;
    public bool MustChangePassword { get; set; } = true;
}

public class EmpToken
{
    public int Id { get; set; }
    /// <summary>
    /// 32 hex characters from Login; rows older than 30 days are deleted on each login.
    /// </summary>
    public string Token { get; set; } = "";
    public int EmployeeId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AppSetting
{
    /// <summary>
    /// The key property is named Key, which EF's naming convention does not pick up, hence the
    /// attribute.
    /// </summary>
    [Key] public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

public class Payment
{
    public int Id { get; set; }
    /// <summary>
    /// For cash expenses this equals Expense.Comprobante, which is how ExpenseDelete finds the
    /// payment to void.
    /// </summary>
    public string Comprobante { get; set; } = "";
    public string PcName { get; set; } = "";
    public string PackName { get; set; } = "";
    public int Minutes { get; set; }
    /// <summary>
    /// Negative for cash going out on expenses; store sales put the same total in Amount and
    /// GeneralAmount.
    /// </summary>
    public decimal Amount { get; set; }
    public decimal GeneralAmount { get; set; }
    public string Method { get; set; } = "";
    public string? ClientName { get; set; }
    public string Cashier { get; set; } = "";
    public string Attraction { get; set; } = "";
    public int BranchId { get; set; }
    /// <summary>
    /// ExpenseDelete voids payments instead of deleting them.
    /// </summary>
    public bool Voided { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class Member
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public string Name { get; set; } = "";
    public string Dni { get; set; } = "";
    public long BalanceSeconds { get; set; }
    public int Points { get; set; }
    public int Rewards { get; set; }
    public bool Active { get; set; } = true;
}

public class Branch
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int MaxPasajeros { get; set; } = 10;
}

public class HappyHour
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Days { get; set; } = "";
    public int FromHour { get; set; }
    public int ToHour { get; set; }
    public decimal DiscountPct { get; set; }
    public bool Active { get; set; } = true;
}

public class BlacklistEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Reason { get; set; } = "";
    public bool Hard { get; set; }
    public string AddedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// BlacklistRemove sets this to false instead of deleting the row.
    /// </summary>
    public bool Active { get; set; } = true;
}

public class BirthdayType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Decimal so fractional hours fit; BirthdayTypeSave stores 2 when none is given, and Capacity
    /// 10.
    /// </summary>
    public decimal Hours { get; set; }
    public string Includes { get; set; } = "";
    public int Capacity { get; set; }
    public decimal Price { get; set; }
    /// <summary>
    /// BirthdayTypeDelete only clears this flag.
    /// </summary>
    public bool Active { get; set; } = true;
}

public class StockCount
{
    public int Id { get; set; }
    public string CountedBy { get; set; } = "";
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int SystemStock { get; set; }
    public int CountedStock { get; set; }
    /// <summary>
    /// Counted minus system: system 10, counted 7 gives -3, and with UnitPrice 500 MissingValue is
    /// 1500. A surplus leaves MissingValue at 0.
    /// </summary>
    public int Difference { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal MissingValue { get; set; }
    public DateTime At { get; set; }
}

public class Product
{
    public int Id { get; set; }
    /// <summary>
    /// Stored uppercase and kept unique by ProductCreate.
    /// </summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Rubro { get; set; } = "";
    public string Subrubro { get; set; } = "";
    public decimal Price { get; set; }
    public int Stock { get; set; }
    /// <summary>
    /// ProductCreate stores 5 when given zero or less.
    /// </summary>
    public int MinStock { get; set; }
    public string Emoji { get; set; } = "";
}

public class Expense
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public string Rubro { get; set; } = "";
    public string Concept { get; set; } = "";
    public decimal Amount { get; set; }
    public string LoadedBy { get; set; } = "";
    public bool IsWithdrawal { get; set; }
    public string Supplier { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    /// <summary>
    /// Invoice lines as camelCase JSON, or empty when there were none; ExpenseDelete reads them
    /// back with the same naming.
    /// </summary>
    public string Items { get; set; } = "";
    public string Method { get; set; } = "";
    public decimal Iva { get; set; }
    public string FromCaja { get; set; } = "";
    public string Comprobante { get; set; } = "";   // el de su salida de efectivo (Payment), si la hubo
    /// <summary>
    /// True only when the expense had lines and asked to add them to stock; deleting the expense
    /// then subtracts them.
    /// </summary>
    public bool UpdateStock { get; set; }
}

public class CajaClose
{
    public int Id { get; set; }
    public string Cashier { get; set; } = "";
    public DateTime OpenedAt { get; set; }
    public string Mode { get; set; } = "";
    public decimal ExpectedCash { get; set; }
    public decimal CountedCash { get; set; }
    public decimal Difference { get; set; }
    public decimal TotalIngresos { get; set; }
    public decimal TotalEgresos { get; set; }
    public DateTime ClosedAt { get; set; }
}
