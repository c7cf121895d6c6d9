namespace ValteFen.Licensing;

/// <summary>Result of a license-server call.</summary>
public enum LicenseServerStatus
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so inserting or reordering one
    /// renumbers every member after it.
    /// </summary>
    Active,
    InvalidKey,
    Revoked,
    /// <summary>
    /// The server tied this key to a different hardware ID than the one sent.
    /// </summary>
    HwidMismatch,
    RateLimited,
    BadRequest,
    /// <summary>This HWID's activation was released; the key is usable again elsewhere.</summary>
    Released,
    /// <summary>The key has been released too many times.</summary>
    TransferLimit,
    /// <summary>Any other failure.</summary>
    Unknown,
}

/// <summary>Which catalog endpoint to fetch: the public one or the per-key full one.</summary>
public enum CatalogLevel { Public, Full }

/// <summary>Why an activate/deactivate call failed.</summary>
public enum LicenseCallError
{
    /// <summary>The call succeeded.</summary>
    None,
    /// <summary>Could not reach the server.</summary>
    Network,
    /// <summary>The server replied but its response was not valid.</summary>
    InvalidResponse,
}

/// <summary>Current license state.</summary>
public enum LicenseState
{
    /// <summary>First check still in flight.</summary>
    Checking,
    /// <summary>No key entered.</summary>
    Free,
    /// <summary>A valid key is activated on this machine.</summary>
    Active,
    /// <summary>The server rejected the license.</summary>
    Denied,
    /// <summary>The server could not be reached.</summary>
    Unreachable,
}
