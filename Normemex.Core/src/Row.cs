/*
 * Wraps one query result row as a dictionary keyed by column name, with getters that convert the
 * stored value to a type.
 */
namespace Normemex.Core;

// One row of a query result, read by column name.
public sealed class Row
{
	private readonly Dictionary<string, object?> _values;

	internal Row(Dictionary<string, object?> values) => _values = values;

	/// <summary>
	/// A missing column and a stored null both read as null here, so only Has tells them apart.
	/// </summary>
	public object? this[string column] => _values.TryGetValue(column, out var v) ? v : null;
	public bool Has(string column) => _values.ContainsKey(column);
	public string Str(string c) => Convert.ToString(this[c]) ?? "";
	public string? StrOrNull(string c) => this[c] == null ? null : Convert.ToString(this[c]);
	/// <summary>
	/// Long, Int, Dbl, Bool and Str turn null into 0, false or an empty string, while the OrNull
	/// variants keep null.
	/// </summary>
	public long Long(string c) => this[c] == null ? 0 : Convert.ToInt64(this[c]);
	public long? LongOrNull(string c) => this[c] == null ? null : Convert.ToInt64(this[c]);
	public int Int(string c) => (int)Long(c);
	public int? IntOrNull(string c) => this[c] == null ? null : (int)Convert.ToInt64(this[c]);
	public double Dbl(string c) => this[c] == null ? 0 : Convert.ToDouble(this[c]);
	public double? DblOrNull(string c) => this[c] == null ? null : Convert.ToDouble(this[c]);
	public bool Bool(string c) => Long(c) != 0;
	/// <summary>
	/// Returns null for any value that is not a byte array.
	/// </summary>
	public byte[]? Blob(string c) => this[c] as byte[];
}
