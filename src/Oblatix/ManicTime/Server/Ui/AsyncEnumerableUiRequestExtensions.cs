using Oblatix.ManicTime.Shared.Ui;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class AsyncEnumerableUiRequestExtensions
    {
        /// <summary>
        /// Cached once, so the separator bytes are not allocated for each item.
        /// </summary>
        private static readonly byte[] NewLine = "\n"u8.ToArray();

        public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
        {
            // See resource
            //  https://docs.microsoft.com/en-us/dotnet/standard/io/how-to-write-text-to-a-file
            //  https://en.wikipedia.org/wiki/JSON_streaming
            //  https://github.com/ndjson/ndjson.github.io

            // Items are separated with line feed. Line feed itself is not a valid value (not even inside strings) so can be used as separator.
            // But the JSON content itself is not valid, contains more than one root element.
            await foreach (var item in items.WithCancellation(cancellationToken))
            {
                // Serialization ignores cancellation, so each item's JSON is written whole.
                // Cancellation takes effect between items, on the newline or on the flush.
                await JsonSerializer.SerializeAsync<T>(stream, item, UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
                await stream.WriteAsync(NewLine, cancellationToken);
                // Flushing after every item lets the reader process each line as soon as it is
                // produced.
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}
