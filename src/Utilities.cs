using System.Security.Cryptography;
using System.Text;

public static class Utilities
{
	/// <summary>
	/// The hex MD5 of the bytes, as the content server's entity tag.
	/// </summary>
	public static string CalculateEtagChecksum(byte[] data)
	{
		var hash = MD5.HashData(data);
		var builder = new StringBuilder(hash.Length * 2);
		for (int i = 0; i < hash.Length; i++)
		{
			builder.Append(hash[i].ToString("x2"));
		}
		return builder.ToString();
	}
}
