/*
 * Abstracts running a callback on a dispatcher, synchronously or asynchronously, with or without a
 * result; InvokeRequired gives a bool that callers can test first.
 */
using System;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Utils;

public interface IDispatcher
{
    void Invoke(Action callBack);

    TResult Invoke<TResult>(Func<TResult> callBack);

    Task InvokeAsync(Action callBack);

    Task<TResult> InvokeAsync<TResult>(Func<TResult> callBack);

    bool InvokeRequired();
}
