/*
 * Compile-time release values: channel, product name, trial length, and the identifiers and public
 * key used for each distribution channel.
 */
using System.Diagnostics.CodeAnalysis;

namespace WindowsCompanion.App;

/// <summary>Release-artifact values.</summary>
public static class DistributionInfo
{
    public const string Channel="Vector";
    public const string ProductName="できない！Windows";
    public const int TrialDays=30;
    public const string VectorProductId="YOUR_VECTOR_PRODUCT_ID";
    public const string VectorPublicKey="YOUR_VECTOR_PUBLIC_KEY_PEM";
    public const string StoreProductId="YOUR_STORE_PRODUCT_ID";
    public const string StoreFamilyName="YOUR_STORE_PACKAGE_FAMILY_NAME";

    /// <summary>
    /// Fixed at true, so every caller takes the licensed path.
    /// </summary>
    public static bool IsLicensedDistribution=>true;
}
