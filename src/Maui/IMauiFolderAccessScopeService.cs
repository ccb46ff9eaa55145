/*
 * Declares a contract whose Enter opens a scope for a folder target and returns a handle that the
 * caller owns and disposes.
 */
using System;

namespace BrinoRex.Core.Maui
{
    public interface IMauiFolderAccessScopeService
    {
        IDisposable Enter(MauiFolderAccessTarget target);
    }
}
