/*
 * Two plain data shapes with no logic: a settable record of one product instance's solutions and
 * event details, and an internal enum of request states.
 */
using System;
using System.Collections.Generic;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    public class ProductSolution
    {
        public string ProductInstance { get; set; }

        /// <summary>
        /// Null until assigned; values are untyped object lists, so readers must cast each entry
        /// themselves.
        /// </summary>
        public Dictionary<string, List<Object>> Solutions { get; set; }

        public string EventDetails { get; set; }
    }

    /// <summary>
    /// InProgress is the zero value, so an unassigned field of this type reads as InProgress.
    /// </summary>
    internal enum IdfResultStatus
    {
        InProgress,
        CompleteSuccess,
        Error,
        Timeout
    }
}
