/*
 * Immutable record holding trial status, an optional expiry date, an optional seat count and an
 * edition.
 */
using System;

internal record class LicenseDetails(
	bool IsTrial,
	DateOnly? ExpiresOn,
	int? SeatCount,
	string Edition);
