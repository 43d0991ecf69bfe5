namespace PelbeVan.Core.Licensing;

/// <summary>Whether a feature needs a license.</summary>
public enum FeatureAccess { Free, LicenseRequired }

/// <summary>Kind of error returned by the license service.</summary>
public enum KeygenErrorKind
{
    Network,
    RateLimited,
    InvalidCredentials,
    OtpRequired,
    OtpInvalid,
    BadSignature,
    ClockSkew,
    MachineLimit,
    PlanLimit,
    FingerprintTaken,
    NotFound,
    Forbidden,
    /// <summary>
    /// Other is the catch-all for errors not listed above.
    /// </summary>
    Other,
    LoginDisabled,
    LockedOut,
}

/// <summary>State of the license.</summary>
public enum LicenseState
{
    /// <summary>
    /// NotSignedIn is 0, the default value of LicenseState.
    /// </summary>
    NotSignedIn,
    ValidOnline,
    ValidOffline,
    OfflineGraceExpired,
    Expired,
    OtherMachine,
    Suspended,
    Revoked,
    Invalid,
    ClockRolledBack,
    ProofInvalid,
}
