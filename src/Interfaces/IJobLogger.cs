/*
 * Contract for appending job log messages and reading stored JobLog records back.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO;

namespace Server.Services.Interfaces
{
    public interface IJobLogger
    {
        void Log(string message);
        IList<JobLog> Get(DateTime? from, DateTime? to, int? count);
        JobLog GetLast();
    }
}
