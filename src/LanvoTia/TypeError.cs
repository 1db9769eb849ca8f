/*
 * Error kinds with fixed codes zero through three; no_error is zero.
 */
namespace LanvoTia {
    public enum TypeError { no_error = 0, timeout_error = 1, fatal_error = 2, size_error = 3 };
}
