/*
 * Promise-style extensions over Task. Then runs a continuation only after success, Catch runs a
 * handler when the task faulted, and Always runs one whatever the outcome. Faults travel down a
 * chain because the first inner exception is rethrown, so the next link sees it as its own fault.
 * Then on a canceled task yields default or simply completes, since a canceled task has no
 * exception. Chain builds on these links to run asynchronous actions over items one at a time and
 * gather the outcomes in a MultiResult.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.Utilities {
    public static class TaskUtility {
        /// <summary>
        /// Chooses when Chain stops: after every item, after the first failure, or after the first
        /// success.
        /// </summary>
        public enum ExitCriteria { AllDone, FirstFail, FirstSuccess };

        public enum ThrowCriteria { AnyFail, AllFail, None };

        public class Failure<TItem> {
            public TItem Item { get; private set; }
            public Exception Exception { get; private set; }

            protected Failure() { }

            public static Failure<TItem> Create(TItem item, Exception error) {
                return new Failure<TItem> { Item = item, Exception = error };
            }
        }

        /// <summary>
        /// Successes and failures of a Chain run. With no items at all, AllSuccess is true while
        /// AnySuccess, AnyFail and AllFail are false, because AllFail needs at least one failure.
        /// </summary>
        public class MultiResult<TItem> {
            public IList<TItem> Successes { get; private set; }
            public IList<Failure<TItem>> Failures { get; private set; }

            public MultiResult(IList<TItem> successes, IList<Failure<TItem>> faliures) {
                Successes = successes;
                Failures = faliures;
            }

            public MultiResult() {
                Successes = new List<TItem>();
                Failures = new List<Failure<TItem>>();
            }

            public bool AnySuccess { get { return Successes.Count > 0; } }
            public bool AnyFail { get { return Failures.Count > 0; } }
            public bool AllSuccess { get { return Failures.Count == 0; } }
            public bool AllFail { get { return Failures.Count > 0 && Successes.Count == 0; } }
        }

        public static Task<TNewResult> Then<TResult, TNewResult>(
           this Task<TResult> task,
           Func<TResult, TNewResult> nextAction) {

            return task.ContinueWith(t => {
                // A successful task passes its result on. A faulted one rethrows only the first
                // inner exception, dropping any others in the AggregateException. A canceled one
                // yields default(TNewResult) as a normal result.
                if (task.Status == TaskStatus.RanToCompletion) {
                    return nextAction(t.Result);
                }

                if (t.Exception != null && t.Exception.InnerException != null) {
                    throw t.Exception.InnerException;
                }

                return default(TNewResult);
            });
        }

        public static Task Then<TResult>(
            this Task<TResult> task,
            Action<TResult> nextAction) {

            return task.ContinueWith(t => {
                // Same rules as the function form; a canceled task simply completes.
                if (task.Status == TaskStatus.RanToCompletion) {
                    nextAction(t.Result);
                    return;
                }

                if (t.Exception != null && t.Exception.InnerException != null) {
                    throw t.Exception.InnerException;
                }
            });
        }

        public static Task<TNewResult> Then<TNewResult>(
            this Task task,
            Func<TNewResult> nextAction) {

            return task.ContinueWith(t => {
                if (task.Status == TaskStatus.RanToCompletion) {
                    return nextAction();
                }

                if (t.Exception != null && t.Exception.InnerException != null) {
                    throw t.Exception.InnerException;
                }

                return default(TNewResult);
            });
        }

        public static Task Then(
            this Task task,
            Action nextAction) {

            return task.ContinueWith(t => {
                if (task.Status == TaskStatus.RanToCompletion) {
                    nextAction();
                    return;
                }

                if (t.Exception != null && t.Exception.InnerException != null) {
                    throw t.Exception.InnerException;
                }
            });
        }

        public static Task<TResult> Catch<TResult, TException>(
            this Task<TResult> task,
            Func<TException, TResult> nextAction)
            where TException : Exception {

            return task.ContinueWith(t => {
                // Only a fault whose first inner exception is a TException reaches the handler,
                // and the handler's return value becomes the result. Any other fault is rethrown.
                // Example: with TException as IOException, an IOException fault returns the
                // handler's value, while an ArgumentException fault leaves the new task faulted
                // with that ArgumentException. Without a fault, t.Result passes through, and
                // reading it on a canceled task throws.
                if (task.Exception != null && t.Exception.InnerException != null) {
                    var exc = task.Exception.InnerException as TException;
                    if (exc != null) {
                        return nextAction(exc);
                    }

                    throw task.Exception.InnerException;
                }

                return t.Result;
            });
        }

        /// <summary>
        /// The error-level Obsolete makes any call a compile error, so Task&lt;TResult&gt; handlers
        /// must use a Func overload; the null body never runs.
        /// </summary>
        [Obsolete("An error handler for a Task<TResult> must return a value of type TResult", true)]
        public static Task Catch<TResult, TException>(
            this Task<TResult> task,
            Action<TException> nextAction)
            where TException : Exception {
            return null;
        }

        public static Task Catch<TException>(
            this Task task,
            Action<TException> nextAction)
            where TException : Exception {

            return task.ContinueWith(t => {
                // Same type filter as the Task<TResult> form; without a fault, including on
                // cancel, the continuation just completes.
                if (task.Exception != null && t.Exception.InnerException != null) {
                    var exc = task.Exception.InnerException as TException;
                    if (exc != null) {
                        nextAction(exc);
                        return;
                    }

                    throw task.Exception.InnerException;
                }
            });
        }

        public static Task<TResult> Catch<TResult>(
            this Task<TResult> task,
            Func<TResult> nextAction) {

            return task.ContinueWith(t => {
                // Any fault, whatever its type, is replaced by the handler's value.
                return ((task.Exception != null && t.Exception.InnerException != null)
                    ? nextAction() : t.Result);
            });
        }

        public static Task Catch(
            this Task task,
            Action nextAction) {

            return task.ContinueWith(t => {
                if (task.Exception != null && t.Exception.InnerException != null) {
                    nextAction();
                }
            });
        }

        [Obsolete("An error handler for a Task<TResult> must return a value of type TResult", true)]
        public static Task Catch<TResult>(
            this Task<TResult> task) {
            return null;
        }

        public static Task Catch(
            this Task task) {

            // The empty continuation completes without fault whatever the antecedent did, so
            // earlier faults are swallowed; Chain relies on this so its final Then always runs.
            return task.ContinueWith(t => {
            });
        }

        public static Task<TResult> Always<TResult>(
            this Task<TResult> task,
            Action nextAction) {

            // nextAction runs before the fault check, so it runs after success, fault or cancel;
            // if it throws, its exception replaces the original.
            return task.ContinueWith(t => {
                nextAction();

                if (task.Exception != null && t.Exception.InnerException != null) {
                    throw t.Exception.InnerException;
                }

                return t.Result;
            });
        }

        public static Task Always(
            this Task task,
            Action nextAction) {

            return task.ContinueWith(t => {
                nextAction();

                if (task.Exception != null && t.Exception.InnerException != null) {
                    throw t.Exception.InnerException;
                }
            });
        }

        /// <summary>
        /// Runs action on each item in order, waiting for each before starting the next, and
        /// records every outcome in lists shared by the lambdas. Example: items A, B, C with
        /// FirstFail where B fails give successes [A] and failures [B], and C never starts.
        /// </summary>
        public static Task<MultiResult<T>> Chain<T>(
            IEnumerable<T> items,
            Func<T, Task> action,
            ExitCriteria exitOn) {
            var successes = new List<T>();
            var failures = new List<Failure<T>>();

            return Task.Factory
                .StartNew(() => {
                    foreach (var item in items) {
                        var done = false;
                        // Wait blocks the worker until both handlers have run, so done is settled
                        // before it is checked and items never overlap. If action throws before
                        // returning a task, the loop ends early with the results gathered so far.
                        action(item)
                        .Then(() => {
                            successes.Add(item);
                            if (exitOn == ExitCriteria.FirstSuccess) {
                                done = true;
                            }
                        })
                        .Catch<Exception>(err => {
                            failures.Add(Failure<T>.Create(item, err));
                            if (exitOn == ExitCriteria.FirstFail) {
                                done = true;
                            }
                        })
                        .Wait();

                        if (done) {
                            return;
                        }
                    };
                })
                .Catch()
                .Then(() => {
                    return new MultiResult<T>(successes, failures);
                });
        }
    }
}
