/*
 * Holds the scheme name shared by the Basic authentication registration overloads.
 */
using Microsoft.AspNetCore.Authentication;

namespace Cysano.NCube.Common;

public static class BasicAuthenticationDefaults
{
    public const string AuthenticationScheme = "Basic";
}
