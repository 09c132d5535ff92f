/*
 * Contract with one member that takes an exception and returns a bool.
 */
using System;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    public interface IRequestAuthentication
    {
        bool RequestAuthentication(Exception ex);
    }
}
