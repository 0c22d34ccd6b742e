namespace Normemex.Core;

/// <summary>Pass states as <c>Catalog.SetPass</c> takes them for the faces pass.</summary>
public static class PassState
{
    /// <summary>Waiting to be looked at, as every pass's query asks for (<c>= 0</c>).</summary>
    public const int Unstarted = 0;
    /// <summary>Finished without a result, so the file is not picked again.</summary>
    public const int Failed = 2;
}
