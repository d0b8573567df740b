// Stand-in for the FunctionalProgramming library, which is not to be had here: written from the
// module's call sites, with only the members that it calls.
using System;
using System.Threading.Tasks;

namespace FunctionalProgramming;

/// <summary>The empty value of the void-like type.</summary>
public readonly struct Unit
{
    public static readonly Unit Default = default;
}

/// <summary>Converts to the empty Option of any type (Prelude.None).</summary>
public readonly struct NoneOption;

/// <summary>A value or none; a null value is none.</summary>
public readonly struct Option<T>
{
    private readonly T _value;

    private Option(T value)
    {
        _value = value;
        IsSome = true;
    }

    public bool IsSome { get; }

    internal T Value => IsSome ? _value : throw new InvalidOperationException("The option has no value.");

    public Option<T> ThrowIfNone<TException>() where TException : Exception, new() =>
        IsSome ? this : throw new TException();

    public static implicit operator Option<T>(T value) => value is null ? default : new Option<T>(value);

    public static implicit operator Option<T>(NoneOption _) => default;
}

/// <summary>A value or the exception that stood in its way.</summary>
public readonly struct Result<T>
{
    private readonly T _value;

    public Result(T value)
    {
        _value = value;
        Exception = null;
    }

    public Result(Exception exception)
    {
        _value = default!;
        Exception = exception;
    }

    public Exception? Exception { get; }

    public bool IsSuccess => Exception is null;

    internal T Value => IsSuccess ? _value : throw Exception!;

    public static implicit operator Result<T>(T value) => new(value);

    public static implicit operator Result<T>(Exception exception) => new(exception);
}

public static class Prelude
{
    public static readonly NoneOption None = default;

    public static Option<T> Some<T>(T value) => value;

    public static Option<Unit> Some() => Unit.Default;

    public static Result<T> TryCatch<T>(Func<T> func)
    {
        try
        {
            return func();
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    public static async Task<Result<T>> TryCatch<T>(Func<Task<T>> func, System.Threading.CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            return await func();
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    public static async Task<Result<T>> TryCatch<T>(Func<Task<Result<T>>> func, System.Threading.CancellationToken token)
    {
        var result = await TryCatch<Result<T>>(func, token);
        return result.IsSuccess ? result.Value : result.Exception!;
    }

    public static Task<Result<Unit>> TryCatch(Func<Task> func, System.Threading.CancellationToken token) =>
        TryCatch<Unit>(async () =>
        {
            await func();
            return Unit.Default;
        }, token);
}
