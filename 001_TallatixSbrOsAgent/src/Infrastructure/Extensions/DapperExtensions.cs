/*
 * Streams query results row by row through Dapper's row parser and skips null rows. The reader is
 * disposed when enumeration ends or the caller stops early.
 */
using Dapper;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

internal static class DapperExtensions
{
	public static async IAsyncEnumerable<T> QueryAsyncEnumerable<T>(
		this System.Data.Common.DbConnection connection,
		string query,
		System.Data.Common.DbTransaction? transaction,
		[System.Runtime.CompilerServices.EnumeratorCancellation]
		System.Threading.CancellationToken cancellationToken
	)
	{
		await using var reader = await connection.ExecuteReaderAsync(query, transaction: transaction);
		var parser = reader.GetRowParser<T>();
		// The token reaches only ReadAsync, so cancellation is observed between rows.
		while (await reader.ReadAsync(cancellationToken))
		{
			var row = parser(reader);
			if (row is null)
			{
				continue;
			}
			yield return row;
		}
	}
}
