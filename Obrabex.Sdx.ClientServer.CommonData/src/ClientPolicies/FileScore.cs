using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Obrabex.Sdx.Container;
using Obrabex.Sdx.ClientServer.CommonData.Engines;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    /// <summary>
    /// Identifies which list the file score and its data was based on.
    /// </summary>
    [Flags]
    public enum ScoreFileListOptions
    {
        /// <summary>
        /// The list contains only the outermost container files
        /// </summary>
        None = 0,
        /// <summary>
        /// The list also contains expanded archive files
        /// </summary>
        ExpandArchives = 0x0001,
    }

    [Flags]
    public enum ScoreCalculationOptions
    {
        None,
        AllowCached = 0x001,
        CachedOnly = 0x003,
        Default = AllowCached,

        IncludeText = 0x1000,
        IncludeMetadata = 0x2000,
    }

    /// <summary>
    /// Represents a list of files which can be used to calculate a score based on data detection
    /// </summary>
    public interface IScoreFileList : IDisposable
    {
        IEnumerable<IFileNode> GetNodes(bool includingBody);
        bool HasCalendarBody { get; }
    }

    /// <summary>
    /// Able to calculate a score from SDX files.
    /// </summary>
    public interface IScoreCalculator
    {
        ScoreResult GetScore(IFileNode file, ScoreCalculationOptions options = ScoreCalculationOptions.Default, CancellationToken cancel = default);
    }

    /// <summary>
    /// Matches a value against the content of a scored file.
    /// </summary>
    internal interface IMatchEngine
    {
        string Id { get; }
        MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel);
    }
}
