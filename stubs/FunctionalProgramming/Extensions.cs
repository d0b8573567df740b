// Stand-in for the FunctionalProgramming library: the chain steps on Option, Result and Task that
// the module calls. Each step acts on the value and passes None or a failure on untouched; a step
// whose function returns a Task awaits it before the next step runs.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FunctionalProgramming;

public static class OptionExtensions
{
    public static Option<T> AsOption<T>(this T value) => value;

    public static async Task<Option<T>> AsOption<T>(this Task<T> task) => await task;

    public static Option<TValue> GetValueOrNone<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> source, TKey key) =>
        source.TryGetValue(key, out var value) ? value : Prelude.None;

    public static Task<Option<T>> AsTask<T>(this Option<T> option) => Task.FromResult(option);

    public static Option<TResult> Map<T, TResult>(this Option<T> option, Func<T, TResult> map) =>
        option.IsSome ? map(option.Value) : Prelude.None;

    public static async Task<Option<TResult>> Map<T, TResult>(this Option<T> option, Func<T, Task<TResult>> map) =>
        option.IsSome ? await map(option.Value) : Prelude.None;

    public static Option<TResult> Bind<T, TResult>(this Option<T> option, Func<T, Option<TResult>> bind) =>
        option.IsSome ? bind(option.Value) : Prelude.None;

    public static async Task<Option<TResult>> Bind<T, TResult>(this Option<T> option, Func<T, Task<Option<TResult>>> bind) =>
        option.IsSome ? await bind(option.Value) : Prelude.None;

    public static Option<T> Tap<T>(this Option<T> option, Action<T> action)
    {
        if (option.IsSome) action(option.Value);
        return option;
    }

    public static async Task<Option<T>> Tap<T>(this Option<T> option, Func<T, Task> action)
    {
        if (option.IsSome) await action(option.Value);
        return option;
    }

    public static Option<T> Where<T>(this Option<T> option, Func<T, bool> predicate) =>
        option.IsSome && predicate(option.Value) ? option : Prelude.None;

    public static Task<Option<T>> If<T>(this Option<T> option, Func<T, bool> predicate, Func<T, Task> action) =>
        option.Tap(value => predicate(value) ? action(value) : Task.CompletedTask);

    public static Task<Option<T>> IfElse<T>(this Option<T> option, Func<T, bool> predicate, Func<T, Task> onTrue,
        Func<T, Task> onFalse) =>
        option.Tap(value => predicate(value) ? onTrue(value) : onFalse(value));

    public static TResult Match<T, TResult>(this Option<T> option, Func<T, TResult> some, Func<TResult> none) =>
        option.IsSome ? some(option.Value) : none();

    public static T GetOrElse<T>(this Option<T> option, T fallback) => option.IsSome ? option.Value : fallback;

    public static Option<T> OrElse<T>(this Option<T> option, Func<T> fallback) => option.IsSome ? option : fallback();

    public static T Unwrap<T>(this Option<T> option) => option.Value;

    public static async Task<Option<TResult>> Map<T, TResult>(this Task<Option<T>> task, Func<T, TResult> map) =>
        (await task).Map(map);

    public static async Task<Option<TResult>> Map<T, TResult>(this Task<Option<T>> task, Func<T, Task<TResult>> map) =>
        await (await task).Map(map);

    public static async Task<Option<TResult>> Bind<T, TResult>(this Task<Option<T>> task, Func<T, Option<TResult>> bind) =>
        (await task).Bind(bind);

    public static async Task<Option<T>> Tap<T>(this Task<Option<T>> task, Action<T> action) => (await task).Tap(action);

    public static async Task<Option<T>> Tap<T>(this Task<Option<T>> task, Func<T, Task> action) =>
        await (await task).Tap(action);

    public static async Task<Option<T>> Where<T>(this Task<Option<T>> task, Func<T, bool> predicate) =>
        (await task).Where(predicate);

    public static async Task<Option<T>> If<T>(this Task<Option<T>> task, Func<T, bool> predicate, Action<T> action) =>
        (await task).Tap(value =>
        {
            if (predicate(value)) action(value);
        });

    public static async Task<Option<T>> If<T>(this Task<Option<T>> task, Func<T, bool> predicate, Func<T, Task> action) =>
        await (await task).If(predicate, action);

    public static async Task<Option<T>> IfElse<T>(this Task<Option<T>> task, Func<T, bool> predicate, Func<T, Task> onTrue,
        Func<T, Task> onFalse) =>
        await (await task).IfElse(predicate, onTrue, onFalse);

    public static async Task<T> GetOrElse<T>(this Task<Option<T>> task, T fallback) => (await task).GetOrElse(fallback);

    public static async Task<T> Unwrap<T>(this Task<Option<T>> task) => (await task).Unwrap();
}

public static class ResultExtensions
{
    public static Result<TResult> Map<T, TResult>(this Result<T> result, Func<T, TResult> map) =>
        result.IsSuccess ? map(result.Value) : result.Exception!;

    public static TResult Match<T, TResult>(this Result<T> result, Func<T, TResult> onSuccess,
        Func<Exception, TResult> onException) =>
        result.IsSuccess ? onSuccess(result.Value) : onException(result.Exception!);

    public static async Task<Result<TResult>> Bind<T, TResult>(this Result<T> result, Func<T, Task<Result<TResult>>> bind,
        CancellationToken token = default)
    {
        result = Cancelled(result, token);
        return result.IsSuccess ? await bind(result.Value) : result.Exception!;
    }

    public static async Task<Result<TResult>> Bind<T, TResult>(this Task<Result<T>> task,
        Func<T, Task<Result<TResult>>> bind, CancellationToken token = default) =>
        await (await task).Bind(bind, token);

    public static Task<Result<TResult>> Bind<T, TResult>(this Task<Result<T>> task, Func<T, Result<TResult>> bind,
        CancellationToken token = default) =>
        task.Bind(value => Task.FromResult(bind(value)), token);

    public static Task<Result<TResult>> Map<T, TResult>(this Task<Result<T>> task, Func<T, TResult> map,
        CancellationToken token = default) =>
        task.Bind(value => new Result<TResult>(map(value)), token);

    public static async Task Match<T>(this Task<Result<T>> task, Func<T, Task> onSuccess,
        Func<Exception, Task> onException, CancellationToken token = default)
    {
        var result = Cancelled(await task, token);
        await result.Match(onSuccess, onException);
    }

    /// <summary>Runs the action on a failure and passes the failure on.</summary>
    public static async Task<Result<T>> OnFailure<T>(this Task<Result<T>> task, Func<Exception, Task> action,
        CancellationToken token = default)
    {
        var result = Cancelled(await task, token);
        if (!result.IsSuccess) await action(result.Exception!);
        return result;
    }

    private static Result<T> Cancelled<T>(Result<T> result, CancellationToken token) =>
        result.IsSuccess && token.IsCancellationRequested ? new OperationCanceledException(token) : result;
}

public static class TaskThenExtensions
{
    public static async Task<TResult> Then<T, TResult>(this Task<T> task, Func<T, TResult> next) => next(await task);

    public static async Task Then<T>(this Task<T> task, Func<T, Task> next) => await next(await task);

    public static async Task Then<T>(this Task<T> task, Action<T> next) => next(await task);

    public static async Task<TResult> Then<TResult>(this Task task, Func<TResult> next)
    {
        await task;
        return next();
    }

    public static async Task Then(this Task task, Func<Task> next)
    {
        await task;
        await next();
    }

    public static async Task Then(this Task task, Action next)
    {
        await task;
        next();
    }

    public static Task Ignore<T>(this Task<T> task) => task;
}

public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source) action(item);
    }

    public static async Task ForEach<T>(this IEnumerable<T> source, Func<T, Task> action)
    {
        foreach (var item in source) await action(item);
    }

    public static FList<T> ToFList<T>(this IEnumerable<T> source) => FList.Create<T>([.. source]);
}
