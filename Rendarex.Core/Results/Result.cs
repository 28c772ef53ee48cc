namespace Rendarex.Core.Results;

/// <summary>
/// A value, or the <see cref="RendarexError"/> that stood in its way. Expected failures are
/// returned this way rather than thrown.
/// </summary>
public sealed class Result<T>
{
    private readonly T? _value;
    private readonly RendarexError? _error;

    private Result(T? value, RendarexError? error)
    {
        _value = value;
        _error = error;
    }

    public bool IsSuccess => _error is null;

    /// <summary>Reading the value of a failure is a programming error, so it throws.</summary>
    public T Value => _error is null ? _value! : throw new InvalidOperationException($"The result failed: {_error}");

    /// <summary>Reading the error of a success is a programming error, so it throws.</summary>
    public RendarexError Error => _error ?? throw new InvalidOperationException("The result succeeded.");

    public static Result<T> Ok(T value) => new(value, null);

    public static Result<T> Fail(RendarexError error) => new(default, error);

    public static Result<T> Fail(ErrorCode code, string cause, params ErrorAction[] actions)
        => Fail(RendarexError.From(code, cause, actions));

    /// <summary>Transforms the value of a success; a failure is carried through unchanged.</summary>
    public Result<TOut> Map<TOut>(Func<T, TOut> map)
        => _error is null ? Result<TOut>.Ok(map(_value!)) : Result<TOut>.Fail(_error);

    public static implicit operator Result<T>(T value) => Ok(value);
}
