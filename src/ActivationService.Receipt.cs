/*
 * The stored activation: a receipt file protected for the current user, the machine id it is
 * bound to, and the licence server's address, read from the license-server.txt preference.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal enum ActivationResult
{
	Invalid,
	Rejected,
	Success
}

internal static partial class ActivationService
{
	/// <summary>
	/// Whether an activation receipt is stored.
	/// </summary>
	public static bool oc() => File.Exists(ReceiptPath);

	private static string ReadServerBase() => File.ReadAllText(FMEasyMode.Settings.ReadPreference("license-server.txt")).Trim();

	private static Receipt? LoadReceipt()
	{
		if (!File.Exists(ReceiptPath))
		{
			return null;
		}

		byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(ReceiptPath), ReceiptEntropy, DataProtectionScope.CurrentUser);
		return JsonSerializer.Deserialize<Receipt>(data);
	}

	private static void SaveReceipt(Receipt receipt)
	{
		Directory.CreateDirectory(FMEasyMode.Settings.Folder);
		byte[] data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(receipt), ReceiptEntropy, DataProtectionScope.CurrentUser);
		File.WriteAllBytes(ReceiptPath, data);
	}

	private static string ComputeMachineId() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

	private static string ReadMachineName() => MachineId.Value;

	private static string ReadMachineKey() => MachineId.Value;
}
