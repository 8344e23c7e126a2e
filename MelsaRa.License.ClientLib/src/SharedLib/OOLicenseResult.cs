namespace MelsaRa.License.SharedLib;

/// <summary>
/// What a licence check tells: the validity of the licence held for a product. The licence itself
/// (<see cref="DraroRio"/>) derives from this class, so <c>DraroRio.LicenseValidityEnum</c> and
/// <c>OOLicenseResult.LicenseValidityEnum</c> name one and the same enum.
/// </summary>
public class OOLicenseResult
{
    public enum LicenseValidityEnum
    {
        /// <summary>A full licence that is valid.</summary>
        Okay,
        /// <summary>A licence with an end date that is valid and ends within <see cref="AboutToExpireDays"/> days.</summary>
        LicenseAboutToExpire,
        /// <summary>The licence has ended (a trial without days left included).</summary>
        Expired,
        /// <summary>The licence was given up on this machine.</summary>
        Revoked,
        /// <summary>The licence does not cover this version.</summary>
        UpdateNotAllowed,
        /// <summary>A trial licence with days left: the features can be tried.</summary>
        FeatureAvailable,
        /// <summary>No licence for this product (none stored, or none that passes the signature check).</summary>
        FeatureNotAvailable,
        LicenseOk = Okay
    }

    /// <summary>Days before its end from which a valid licence counts as about to expire.</summary>
    public const int AboutToExpireDays = 30;
}
