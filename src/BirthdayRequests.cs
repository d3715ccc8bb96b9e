/// <summary>
/// Two positional records carry a birthday booking's fields and a settlement's payment method.
/// </summary>
record BirthdayRequest(string ClientName, string Phone, string Type, int Guests, decimal Total, decimal Deposit, string Date, string Method);
record BirthdaySettleRequest(string Method);
