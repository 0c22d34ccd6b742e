/*
 * Pairs two strings in an immutable record with value-based equality.
 */
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace Normemex.App
{
    /// <summary>
    /// Two instances are equal only when both Text and Value match.
    /// </summary>
    public sealed record Choice(string Text, string Value);
}
