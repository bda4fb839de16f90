/*
 * Public constants naming the Jalvara event providers and their keyword, plus two helpers: one
 * computes (length + 1) * 2 for a string, the other maps an EventLevel to a
 * Microsoft.Extensions.Logging level.
 */
using Microsoft.Extensions.Logging;

using System.Diagnostics.Tracing;

using System.ComponentModel;

namespace Jalvara.Diagnostics.Tracing
{
    public static class SwTraceParser
    {
        public const string ProviderGuid = "C0D00012-70D5-46DB-8F60-F08E42025F34";
        public const string ProviderName = "Jalvara";

        public static class Keywords
        {
            /// <summary>
            /// Keywords are bit flags; Stream takes the lowest bit.
            /// </summary>
            public const System.Diagnostics.Tracing.EventKeywords Stream = (System.Diagnostics.Tracing.EventKeywords)1;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static class Providers
        {
            [EditorBrowsable(EditorBrowsableState.Never)]
            public static class ProviderGuids
            {
                public const string Streams = "44a8f4e8-c9a9-4397-953a-5b6994bf6cb4";
                public const string Network = "AAD5DA1D-A66C-4CB6-A890-81F4FB995E15";
                public const string Asn1 = "7F66ACDE-3AAF-42D5-B81C-248AC304AC65";
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            public static class ProviderNames
            {
                /// <summary>
                /// nameof yields the identifier text, so Streams becomes "Jalvara-Runtime-Streams"
                /// and Asn1 becomes "Jalvara-Serialization-Asn1".
                /// </summary>
                internal const string BaseName = nameof(Jalvara) + "-Runtime-";
                /// <summary>
                /// Only Asn1 uses this second prefix; Streams and Network share BaseName.
                /// </summary>
                internal const string SerializationBaseName = nameof(Jalvara) + "-Serialization-";

                public const string Streams = BaseName + nameof(Streams);
                public const string Network = BaseName + nameof(Network);
                public const string Asn1 = SerializationBaseName + nameof(Asn1);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static int GetStringSize(string str) => str == null ? 2 : checked((str.Length + 1) * 2);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Microsoft.Extensions.Logging.LogLevel GetLevel(System.Diagnostics.Tracing.EventLevel level) => level switch
        {
            System.Diagnostics.Tracing.EventLevel.LogAlways or
            System.Diagnostics.Tracing.EventLevel.Verbose => Microsoft.Extensions.Logging.LogLevel.Trace,
            System.Diagnostics.Tracing.EventLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
            System.Diagnostics.Tracing.EventLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
            System.Diagnostics.Tracing.EventLevel.Critical => Microsoft.Extensions.Logging.LogLevel.Critical,
            System.Diagnostics.Tracing.EventLevel.Informational => Microsoft.Extensions.Logging.LogLevel.Information,
            _ => throw new System.Diagnostics.UnreachableException(),
        };
    }
}
