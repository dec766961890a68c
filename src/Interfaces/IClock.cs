/*
 * Supplies the current time in UTC through one read-only property.
 */
using System;

namespace AlveNia.Application.Interfaces
{
    public interface IClock
    {
        DateTime UtcNow { get; }
    }
}
