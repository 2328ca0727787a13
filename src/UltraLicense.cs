/*
 * Holds license data as a positional record, so two licenses with equal fields compare equal.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace IconChanger2026
{
    internal sealed record UltraLicense(
        string Product,
        string LicenseId,
        string Customer,
        string MachineId,
        DateTime IssuedUtc
    );
}
