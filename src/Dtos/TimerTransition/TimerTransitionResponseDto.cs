/*
 * Describes one timer transition record: its activity instance, the Guid of its transition, and
 * its ExecuteAfter time.
 */
using System;

namespace AlveNia.Application.Dtos.TimerTransition
{
    public class TimerTransitionResponseDto
    {
        public int Id { get; set; }
        public int ActivityInstanceId { get; set; }
        public Guid TransitionId { get; set; }
        public DateTime ExecuteAfter { get; set; }
    }
}
