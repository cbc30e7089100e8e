using System;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// An operation that LogicalFlow pushes for the current async flow.
    /// </summary>
    public interface ILogicalOperation
    {
        Guid Id { get; }
    }
}
