/*
 * Tries a TCP connection to a host on port 443 and turns the outcome into a one-line status text.
 * The injected connect delegate does the dialing, and ConnectAsync is a TcpClient implementation
 * that fits it. The TimeProvider drives both the deadline and the elapsed time.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ValvoNix.Connect.Core.Telemetry;

public sealed class TcpProbe
{
	private const int Port = 443;
	private readonly Func<string, int, CancellationToken, Task> connect;
	private readonly TimeSpan timeout;
	private readonly TimeProvider timeProvider;

	public TcpProbe(Func<string, int, CancellationToken, Task> connect, TimeSpan timeout, TimeProvider timeProvider)
	{
		this.connect = connect;
		this.timeout = timeout;
		this.timeProvider = timeProvider;
	}

	public async Task<string> CheckAsync(string host, CancellationToken cancellationToken)
	{
		using var deadline = new CancellationTokenSource(timeout, timeProvider);
		// Either the caller's token or the deadline can stop the connect.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
		var started = timeProvider.GetTimestamp();
		try
		{
			await connect(host, Port, linked.Token).ConfigureAwait(false);
			var elapsed = (long)timeProvider.GetElapsedTime(started).TotalMilliseconds;
			// Rounds to the nearest 10 ms, with halves going up: 34 ms gives 30ms and 35 ms gives
			// 40ms.
			return $"{host} tcp{Port} ok {(elapsed + 5) / 10 * 10}ms";
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// A cancellation is reported as a timeout only when the caller did not cancel. Caller
			// cancellation and non-socket errors propagate.
			return $"{host} tcp{Port} timeout";
		}
		catch (SocketException error)
		{
			return $"{host} tcp{Port} {Describe(error.SocketErrorCode)}";
		}
	}

	public static async Task ConnectAsync(string host, int port, CancellationToken cancellationToken)
	{
		using var client = new TcpClient();
		await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Socket error codes fold into short labels, and any unlisted code becomes failed.
	/// </summary>
	private static string Describe(SocketError error) => error switch
	{
		SocketError.ConnectionRefused => "refused",
		SocketError.ConnectionAborted or SocketError.ConnectionReset => "reset",
		SocketError.NetworkUnreachable or SocketError.HostUnreachable => "unreachable",
		SocketError.TimedOut => "timeout",
		SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "noname",
		_ => "failed",
	};
}
