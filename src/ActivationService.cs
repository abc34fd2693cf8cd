/*
 * Checks and records a license activation against a remote server, keyed by a license id and a
 * machine value. VerifyAsync and ActivateAsync both wait on one semaphore, so a check and an
 * activation never overlap. Each then builds a request URL in FetchStringAsync and compares the
 * trimmed reply with an expected value. A stored receipt is kept when the server cannot be
 * reached, deleted when the server answers with anything else, and written only after a successful
 * activation.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

internal static partial class ActivationService
{
	private static readonly string ReceiptPath = Path.Combine(FMEasyMode.Settings.Folder, StringTable.fb(-11765060));

	private static readonly byte[] ReceiptEntropy = Encoding.UTF8.GetBytes(StringTable.fb(-11764897));

	/// <summary>
	/// Redirects are not followed, and a request that exceeds the 10 second timeout surfaces as
	/// TaskCanceledException, which CheckReceiptAsync treats as the server being unreachable.
	/// </summary>
	private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
	{
		Timeout = TimeSpan.FromSeconds(10)
	};

	/// <summary>
	/// Single-slot gate: both public entry points acquire it before touching the receipt or the
	/// network and release it in a finally block.
	/// </summary>
	private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

	private static readonly Lazy<string> MachineId = new Lazy<string>(ComputeMachineId);

	public static async Task<bool> VerifyAsync()
	{
		await Gate.WaitAsync().ConfigureAwait(false);
		try
		{
			return await CheckReceiptAsync().ConfigureAwait(false);
		}
		finally
		{
			Gate.Release();
		}
	}

	public static async Task<ActivationResult> ActivateAsync(string licenseId, bool forceRefresh)
	{
		// Ids that are not GUIDs are rejected before taking the gate or sending any request.
		if (!Guid.TryParse(licenseId, out _))
		{
			return ActivationResult.Invalid;
		}

		await Gate.WaitAsync().ConfigureAwait(false);
		try
		{
			return await SubmitReceiptAsync(licenseId, forceRefresh).ConfigureAwait(false);
		}
		finally
		{
			Gate.Release();
		}
	}

	private static async Task<bool> CheckReceiptAsync()
	{
		Receipt receipt = LoadReceipt();
		if (receipt == null)
		{
			return false;
		}

		// The machine value is read on a thread-pool thread; a receipt stored for a different
		// value fails without contacting the server.
		string machine = await Task.Run(() => ReadMachineKey()).ConfigureAwait(false);
		if (!string.Equals(receipt.Machine, machine, StringComparison.Ordinal))
		{
			return false;
		}

		string response;
		try
		{
			// The 5xx responses are thrown as HttpRequestException by FetchStringAsync, so server
			// errors also land in this catch and keep the activation.
			response = await FetchStringAsync(receipt.Key, machine, false, false).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
		{
			// The server could not be reached; keep the stored activation.
			return true;
		}

		if (response == StringTable.fb(-11765172))
		{
			return true;
		}

		// Any other reply deletes the receipt, including the empty string FetchStringAsync returns
		// for non-success statuses below 500.
		File.Delete(ReceiptPath);
		return false;
	}

	private static async Task<ActivationResult> SubmitReceiptAsync(string receiptKey, bool strictMode)
	{
		string machine = await Task.Run(() => ReadMachineName()).ConfigureAwait(false);
		string response = await FetchStringAsync(receiptKey, machine, true, strictMode).ConfigureAwait(false);

		// The prefix test runs before the exact-match test, so a rejection reply is reported
		// separately from other unexpected replies.
		if (response.StartsWith(StringTable.fb(-11765340), StringComparison.Ordinal))
		{
			return ActivationResult.Rejected;
		}

		if (response != StringTable.fb(-11765172))
		{
			return ActivationResult.Invalid;
		}

		// The receipt is saved only on the expected reply; exceptions from FetchStringAsync reach
		// the caller of ActivateAsync unhandled.
		SaveReceipt(new Receipt(receiptKey, machine));
		return ActivationResult.Success;
	}

	private static async Task<string> FetchStringAsync(string productKey, string machineId, bool useAlternate, bool includeVersion)
	{
		string endpoint = useAlternate ? StringTable.fb(-11765144) : StringTable.fb(-11765179);
		// Only the activation path adds a suffix, and includeVersion picks which of two it uses.
		string suffix = useAlternate ? (includeVersion ? StringTable.fb(-11765240) : StringTable.fb(-11765230)) : string.Empty;
		// The key and the machine value are escaped with Uri.EscapeDataString and joined with the
		// same separator, with 67 as the last segment.
		string url = $"{ReadServerBase()}{endpoint}{StringTable.fb(-11765036)}{Uri.EscapeDataString(productKey)}{StringTable.fb(-11765036)}{Uri.EscapeDataString(machineId)}{suffix}{StringTable.fb(-11765036)}{67}";

		using HttpResponseMessage response = await Client.GetAsync(url).ConfigureAwait(false);

		// Status 500 and above throws so callers treat it like an unreachable server; other
		// failures return an empty string.
		if ((int)response.StatusCode >= 500)
		{
			throw new HttpRequestException(StringTable.fb(-11765044));
		}

		if (!response.IsSuccessStatusCode)
		{
			return string.Empty;
		}

		string body = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
		// A reply starting with a quote is parsed as a JSON string, so a body of "abc" with quotes
		// and a bare abc compare the same.
		return body.StartsWith('"') ? JsonSerializer.Deserialize<string>(body) ?? string.Empty : body;
	}

	private sealed record Receipt(string Key, string Machine);
}
