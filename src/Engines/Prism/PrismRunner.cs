/*
 * Runs the external PRISM tool as a child process for one job and turns its standard output into
 * data sets: one per checked property, plus model statistics printed before the first property.
 * Two event handlers, one per output stream, share crash flags guarded by a lock. The output
 * handler also fills per-property statistic lists, which are cleared at each "Model checking" line
 * and copied when a "Result" line arrives. After the process exits, the flags and counters decide
 * between returning null and building the grouped result, and the operation is marked completed on
 * every path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Modest.Modularity;

namespace Modest.Engines.Prism
{
    /// <summary>
    ///   Runs PRISM.
    /// </summary>
    sealed class PrismRunner
    {
        /// <summary>
        /// These labels are paired one-to-one with the values placed in data sets; both result
        /// labels are "Result", so boolean and numeric results share one column name.
        /// </summary>
        private const string modelConstructionTimeDescription = "Model construction time";
        private const string stateCountDescription = "States";
        private const string transitionCountDescription = "Transitions";
        private const string choiceCountDescription = "Choices";
        private const string modelCheckingTimeDescription = "Time";
        private const string memoryUsageDescription = "Memory";
        private const string booleanPropertyValueDescription = "Result";
        private const string floatingPointPropertyValueDescription = "Result";

        // ---------------------------------------------------------------------------------------------

        private string javaPath;
        /// <summary>
        /// Only checked when a job runs: it must name an existing file, or RunPrism reports an
        /// error and returns null.
        /// </summary>
        private string prismPath;

        // ---------------------------------------------------------------------------------------------
        #region Construct
        // ---------------------------------------------------------------------------------------------

        /// <summary>
        ///   Initializes a new instance of the <see cref="PrismRunner" /> class.
        /// </summary>
        /// <param name="prismPath">Path to PRISM executable.</param>
        /// <param name="javaPath">Path to Java executable. Can be <see langword="null" />, in which case it is not set in the PATH.</param>
        public PrismRunner(string prismPath, string javaPath)
        {
            // Neither path is validated here; a null or empty javaPath means PATH is left
            // untouched.
            this.prismPath = prismPath;
            this.javaPath = javaPath;
        }

        #endregion
        // ---------------------------------------------------------------------------------------------
        #region Methods
        // ---------------------------------------------------------------------------------------------

        /// <summary>
        ///   Runs PRISM as specified by the job. Reports errors/warnings encountered to the specified error handler.
        ///   If the process crashes, null is returned.
        /// </summary>
        /// <param name="job">The job to run.</param>
        /// <param name="operationState">Object for reporting the progress and cancellation.</param>
        /// <param name="ceh">The error handler for reporting errors and warnings.</param>
        /// <returns>A data set representing the result of the job. Null if the PRISM process crashed.</returns>
        public IDataSet RunPrism(PrismJob job, OperationState operationState, ComponentErrorHandler ceh)
        {
            // The finally block marks the operation completed on every exit: early null returns,
            // cancellation, and exceptions.
            try
            {
                // Checked before anything else, so no process is created when the executable is
                // missing.
                if (string.IsNullOrEmpty(this.prismPath) || !File.Exists(this.prismPath))
                {
                    ceh(string.Empty, "PRISM could not be found.", Severity.Error, job.DocumentLocation);
                    return null;
                }

                // begin job
                double globalModelConstructionTimeDouble = double.NaN;
                // The -1 values are sentinels, but the global block is emitted only when a
                // construction time was parsed; if that line appears without a matching count
                // line, the -1 is what gets reported.
                long globalStateCount = -1;
                long globalTransitionCount = -1;
                long globalChoiceCount = -1;

                // Receives one data set per parsed "Result" line, in output order; these become
                // the children of the returned group.
                var propertyResults = new LinkedList<IDataSet>();

                // The lock guards the two crash flags, which are written by the stderr and stdout
                // handlers on event threads and read again after the process exits.
                object lockObj = new object();
                // prismCrashed makes the stdout handler ignore further lines and makes RunPrism
                // return null; prismCrashReported stops the generic error message at the end, so
                // the user sees a single error.
                bool prismCrashed = false;
                bool prismCrashReported = false;
                using (Process p = new Process())
                {
                    // -------------------------------------------------------------------------------------
                    #region Setup environment

                    if (!String.IsNullOrEmpty(javaPath))
                    {
                        // The Java directory is quoted before it is compared and prepended. For
                        // example, a javaPath of C:\Java\bin\java.exe adds "C:\Java\bin" (with
                        // quotes). The change is made to this process's environment, which the
                        // child inherits. The case-insensitive Contains check stops repeated runs
                        // from adding it again.
                        string path = Environment.GetEnvironmentVariable("PATH");
                        string javaExeDir = "\"" + Path.GetDirectoryName(javaPath) + "\"";
                        if (!path.ToLowerInvariant().Contains(javaExeDir.ToLowerInvariant()))
                            Environment.SetEnvironmentVariable("PATH", javaExeDir + Path.PathSeparator + path);
                    }
                    
                    // -------------------------------------------------------------------------------------
                    #endregion
                    // -------------------------------------------------------------------------------------
                    #region Setup process
                    
                    p.StartInfo.Arguments =
                        String.Format
                        (
                            "\"{0}\" \"{1}\" {4} {2} {3}",
                            job.ModelPath,
                            job.PropertiesPath,
                            this.EngineToString(job.Engine),
                            this.ConstantsToString(job.ConstantValues),
                            (job.FixDeadlock) ? "-fixdl" : String.Empty
                        );
                    // With the arguments built above, a Hybrid job with no constants and
                    // FixDeadlock set yields "model" "props" -fixdl -hybrid, with the paths in
                    // quotes and a trailing space where the constants would go.
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.FileName = this.prismPath;
                    // PRISM is started from its own directory, so any relative paths it uses
                    // resolve against its installation.
                    p.StartInfo.WorkingDirectory = Path.GetDirectoryName(this.prismPath);
                    // Standard input is redirected so that a control character can be written to
                    // it later, when the run is stopped.
                    p.StartInfo.RedirectStandardInput = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    // Shell execution must be off for any of the stream redirections above to be
                    // allowed.
                    p.StartInfo.UseShellExecute = false;
                    // Every non-empty stderr line sets the crash flag, even if it is not
                    // recognised. At most one specific message is reported; unrecognised lines are
                    // left to the generic message after exit.
                    p.ErrorDataReceived += (sender, e) =>
                    {
                        if (!String.IsNullOrEmpty(e.Data))
                        {
                            var data = e.Data.Trim();
                            lock (lockObj)
                            {
                                prismCrashed = true;

                                if (!prismCrashReported)
                                {
                                    // The return skips the second check, so a missing-Java line is
                                    // never also reported as a launcher failure.
                                    if (data.StartsWith("'java'") || data.Contains("java: not found"))
                                    {
                                        ceh(String.Empty, "Java could not be found, check path in configuration.", Severity.Error, job.DocumentLocation);
                                        prismCrashReported = true;
                                        return;
                                    }
                                }
                                if (!prismCrashReported)
                                {
                                    // A stderr line that names the PRISM command-line class is
                                    // treated as the launcher failing to start PRISM.
                                    if (data.Contains("prism.PrismCL"))
                                    {
                                        ceh(String.Empty, "PRISM could not be started, check paths in configuration file and in PRISM installation.", Severity.Error, job.DocumentLocation);
                                        prismCrashReported = true;
                                    }
                                }
                            }
                        }
                    };

                    // -------------------------------------------------------------------------------------
                    #endregion
                    // -------------------------------------------------------------------------------------
                    #region Read results
                    
                    int lines = 0;
                    // ExplicitCapture keeps unnamed groups such as (.|\n) from capturing, so only
                    // the named groups are read. IgnoreCase also lets lowercase forms such as
                    // "result:" or "warning:" match.
                    RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant;
                    // Set by "Error:" lines. Those errors are already reported as they arrive, so
                    // RunPrism returns null after exit without adding another message.
                    bool hasErrors = false;
                    // -1 means no "Model checking" line has been seen yet. Statistics parsed in
                    // that state go to the global variables rather than to a property.
                    int propertyIndex = -1;

                    // These are parallel lists of one property's statistics in output order. They
                    // are cleared at each "Model checking" line and copied, not cleared, when the
                    // result line arrives.
                    var dataList = new LinkedList<TypedValue>();
                    var descriptionList = new LinkedList<string>();

                    // Each line is tested against the patterns in a fixed order; the first match
                    // handles the line and returns, and lines that match nothing are ignored.
                    p.OutputDataReceived += (sender, e) =>
                    {
                        // A null Data value marks the end of the stream; empty lines are also
                        // skipped and are not counted.
                        if (String.IsNullOrEmpty(e.Data))
                            return;
                        var line = e.Data;

                        // Counted before the crash check, so lines ignored after a crash still
                        // count. A total of zero at the end means PRISM printed nothing at all.
                        ++lines;
                        lock (lockObj)
                        {
                            if (prismCrashed)
                                return;
                        }

                        // A 32/64-bit Java link error is reported here and sets the crash flag, so
                        // later lines are ignored. The current line still falls through the
                        // remaining checks.
                        if (line.StartsWith("java.lang.UnsatisfiedLinkError") && line.Contains(" 32") && line.Contains(" 64"))
                        {
                            lock (lockObj)
                            {
                                prismCrashed = true;
                                ceh(String.Empty, "Java error: Trying to run 32-bit PRISM on a 64-bit Java VM or vice-versa.", Severity.Error, job.DocumentLocation);
                                prismCrashReported = true;
                            }
                        }
                        if (line.StartsWith("Version: "))
                        {
                            // Nine characters skips the "Version: " prefix. For example, "Version:
                            // 4.0.3" splits into 4, 0, 3 and is accepted, while "Version: 3.3" is
                            // rejected.
                            var versionString = line.Substring(9);
                            var versionParts = versionString.Split('.');
                            if (versionParts.Length > 0 && versionParts[0] != "4")
                            {
                                ceh(String.Empty, "Unsupported PRISM version: " + versionString + "; only version 4 is supported.", Severity.Error, job.DocumentLocation);
                                lock (lockObj)
                                {
                                    prismCrashed = true;
                                    prismCrashReported = true;
                                }
                                // stop PRISM
                                p.StandardInput.WriteLine("\x0003");
                                // After the stop character is written, PRISM gets one second to
                                // exit before it is killed. Kill throws if the process has already
                                // exited, so its exception is discarded.
                                p.WaitForExit(1000);
                                try { p.Kill(); } catch { }
                            }
                            // A version line never carries data, so it returns whether or not the
                            // version was accepted.
                            return;
                        }
                        if (line.StartsWith("Model checking: \""))
                        {
                            // Each "Model checking" line starts the next property and resets its
                            // statistics. Progress leaves one share in reserve: with 3 properties,
                            // the first reports 1/4 and the third 3/4, and 1 is only set after
                            // exit.
                            propertyIndex++;
                            dataList.Clear();
                            descriptionList.Clear();
                            operationState.Progress = (propertyIndex + 1) / (float)(job.Properties.Length + 1);
                            return;
                        }

                        // Warnings about guards that are never satisfied, and about adding
                        // self-loops, are dropped. All other warnings are forwarded with a "PRISM:
                        // " prefix.
                        Match m = Regex.Match(line, "^Warning:(?<message>.*)$", options);
                        if (m.Success)
                        {
                            var s = m.Groups["message"].Value.Trim();
                            if (!(s.StartsWith("Guard for command") && s.EndsWith("is never satisfied.")))
                            {
                                if (!s.EndsWith("adding self-loops in these states..."))
                                    ceh(String.Empty, "PRISM: " + s, Severity.Warning, job.DocumentLocation);
                            }
                            return;
                        }
                        // Errors are reported immediately and reading continues, so later errors
                        // are reported as well.
                        m = Regex.Match(line, "^Error:(?<message>.*)$", options);
                        if (m.Success)
                        {
                            var s = m.Groups["message"].Value.Trim();
                            ceh(String.Empty, "PRISM: " + s, Severity.Error, job.DocumentLocation);
                            hasErrors = true;
                            return;
                        }

                        // The TryParse result is ignored, so an unreadable time becomes 0. Seconds
                        // are converted through milliseconds, so "0.125" becomes 125 ms. Before
                        // the first property the value is global; after it, the value belongs to
                        // the current property.
                        m = Regex.Match(line, @"^Time for model construction: *(?<value>[^ \r\n]+) *seconds\..*$", options);
                        if (m.Success)
                        {
                            double value;
                            double.TryParse(m.Groups["value"].Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out value);
                            if (propertyIndex < 0)
                            {
                                globalModelConstructionTimeDouble = value;
                            }
                            else
                            {
                                dataList.AddLast(new TypedValue(TimeSpan.FromMilliseconds(value * 1000), TypeInfo.Seconds));
                                descriptionList.AddLast(modelConstructionTimeDescription);
                            }
                            return;
                        }

                        // Only the first token after the label is taken, so "States: 1024 (1
                        // initial)" gives 1024. NumberStyles.Any with the invariant format also
                        // accepts "1,024"; a failed parse leaves 0.
                        m = Regex.Match(line, @"^States: *(?<value>[^ \r\n]+).*$", options);
                        if (m.Success)
                        {
                            long value;
                            long.TryParse(m.Groups["value"].Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out value);
                            if (propertyIndex < 0)
                            {
                                globalStateCount = value;
                            }
                            else
                            {
                                dataList.AddLast(new TypedValue(value, TypeInfo.LongInteger));
                                descriptionList.AddLast(stateCountDescription);
                            }
                            return;
                        }

                        // Handled like the state count: a global value before the first property
                        // and a per-property value after it, with 0 on a failed parse.
                        m = Regex.Match(line, @"^Transitions: *(?<value>[^ \r\n]+).*$", options);
                        if (m.Success)
                        {
                            long value;
                            long.TryParse(m.Groups["value"].Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out value);
                            if (propertyIndex < 0)
                            {
                                globalTransitionCount = value;
                            }
                            else
                            {
                                dataList.AddLast(new TypedValue(value, TypeInfo.LongInteger));
                                descriptionList.AddLast(transitionCountDescription);
                            }
                            return;
                        }

                        // Handled the same way as states and transitions.
                        m = Regex.Match(line, @"^Choices: *(?<value>[^ \r\n]+).*$", options);
                        if (m.Success)
                        {
                            long value;
                            long.TryParse(m.Groups["value"].Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out value);
                            if (propertyIndex < 0)
                            {
                                globalChoiceCount = value;
                            }
                            else
                            {
                                dataList.AddLast(new TypedValue(value, TypeInfo.LongInteger));
                                descriptionList.AddLast(choiceCountDescription);
                            }
                            return;
                        }

                        // Added only when the time parses. There is no check on the property
                        // index, so a match before the first property goes into lists that the
                        // next "Model checking" line clears.
                        m = Regex.Match(line, @"^Time for model checking: *(?<time>[^ ]+) seconds\.(.|\n)*$", options);
                        if (m.Success)
                        {
                            double value;
                            if (double.TryParse(m.Groups["time"].Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out value))
                            {
                                dataList.AddLast(new TypedValue(TimeSpan.FromMilliseconds(value * 1000), TypeInfo.Seconds));
                                descriptionList.AddLast(modelCheckingTimeDescription);
                            }
                            return;
                        }

                        // The memory group is greedy up to the last space before the bracket, so
                        // "TOTAL: [12.5 MB]" gives "12.5" and "MB".
                        m = Regex.Match(line, @"^TOTAL: \[(?<mem>.*) (?<memunit>.*)\](.|\n)*?$", options);
                        if (m.Success)
                        {
                            double value;
                            if (double.TryParse(m.Groups["mem"].Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out value))
                            {
                                // The value is scaled by ten to keep one decimal through integer
                                // arithmetic: 12.5 MB gives 125 × 1048576 / 10 = 13107200 bytes.
                                // The unit is compared in lowercase, and any unit other than kb or
                                // mb leaves the number unscaled.
                                long scaledValue = (long)(value * 10);
                                var memUnit = m.Groups["memunit"].Value.ToLowerInvariant();
                                long factor = (memUnit == "kb") ? (1024) : ((memUnit == "mb") ? (1024 * 1024) : 1);
                                long bytes = scaledValue * factor / 10;
                                dataList.AddLast(new TypedValue(bytes, TypeInfo.Bytes));
                                descriptionList.AddLast(memoryUsageDescription);
                            }
                            return;
                        }

                        // The value is the first token after the colon, stopping at a space or
                        // parenthesis. For example, "Result: 0.5 (value in the initial state)"
                        // gives "0.5". The result is tried as a boolean first (case-insensitive
                        // true/false), then as a number; if neither parses, no data set is added.
                        m = Regex.Match(line, @"^Result[^:]*: *(?<value>[^ \(\n]+).*$", options);
                        if (m.Success)
                        {
                            // The result value is placed first, then the statistics gathered for
                            // this property. The property is looked up by propertyIndex, so
                            // results must follow their "Model checking" line.
                            var data = dataList.ToArray();
                            var descriptions = descriptionList.ToArray();

                            var string_value = m.Groups["value"].Value;
                            bool bool_value;
                            if (bool.TryParse(string_value, out bool_value))
                            {
                                propertyResults.AddLast(new DataSet(job.Properties[propertyIndex], new[] { new TypedValue(bool_value, TypeInfo.Boolean) }.Concat(data), new[] { booleanPropertyValueDescription }.Concat(descriptions)));
                            }
                            else
                            {
                                double double_value;
                                if (double.TryParse(string_value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out double_value))
                                {
                                    propertyResults.AddLast(new DataSet(job.Properties[propertyIndex], new[] { new TypedValue(double_value, TypeInfo.Double) }.Concat(data), new[] { floatingPointPropertyValueDescription }.Concat(descriptions)));
                                }
                            }

                            return;
                        }

                    };
                    
                    #endregion
                    // -------------------------------------------------------------------------------------

                    // start PRISM
                    if (operationState.CancellationToken.IsCancellationRequested)
                        return null;

                    // If cancellation was requested before this point, the method returns null
                    // without starting PRISM; the finally block still marks completion. Both
                    // handlers are attached before Start, so no output line is missed.
                    p.Start();
                    // Asynchronous reading can only begin after Start; each completed line then
                    // raises the matching handler.
                    p.BeginErrorReadLine();
                    p.BeginOutputReadLine();

                    // Polling every 250 ms lets cancellation be noticed. A cancelled run that
                    // printed output and no errors still reaches the result-building code below
                    // with whatever properties were finished.
                    while (!p.WaitForExit(250))
                        if (operationState.CancellationToken.IsCancellationRequested)
                        {
                            lock (lockObj)
                            {
                                // Marked as reported so that stderr output caused by stopping the
                                // process does not produce the generic error message.
                                prismCrashReported = true;
                            }
                            // Writes the control character U+0003 to PRISM's input, allows one
                            // second, then kills; a kill of an exited process throws and is
                            // ignored.
                            p.StandardInput.WriteLine("\x0003");
                            p.WaitForExit(1000);
                            try { p.Kill(); } catch { }
                            try
                            {
                                // Stopping the reads can throw; either way the loop is left.
                                p.CancelOutputRead();
                                p.CancelErrorRead();
                                break;
                            }
                            catch
                            {
                                break;
                            }
                        }

                    // The parameterless wait also waits for both redirected streams to reach end
                    // of file. Both handlers have therefore finished before the flags and counters
                    // are read.
                    p.WaitForExit();

                    // stop PRISM, perhaps shutdown crashed, that would be bad
                    lock (lockObj)
                    {
                        // The checks run in a fixed order: a crash is checked first, then reported
                        // errors, then a run with no output. Only an unreported crash gets the
                        // generic message.
                        if (prismCrashed)
                        {
                            if (!prismCrashReported)
                            {
                                ceh(String.Empty, "PRISM encountered an error.", Severity.Error, job.DocumentLocation);
                            }
                            // The extra wait and Close release the process before returning null;
                            // the using block disposes it as well.
                            p.WaitForExit(3000);
                            p.Close();
                            return null;
                        }
                        // Errors were already reported line by line, so nothing more is reported
                        // here.
                        if (hasErrors)
                        {
                            return null;
                        }
                        // With no stdout lines and no stderr crash, PRISM is taken never to have
                        // started.
                        if (lines == 0)
                        {
                            ceh(String.Empty, "PRISM did not start, check paths in configuration file.", Severity.Error, job.DocumentLocation);
                            return null;
                        }
                    }
                }
                // end job

                TypedValue[] globalData;
                string[] globalDataDesc;
                // Global statistics are emitted only when a construction time was seen before the
                // first property; the four values are then always added together, in the same
                // order as their labels.
                if (double.IsNaN(globalModelConstructionTimeDouble))
                {
                    globalData = new TypedValue[0];
                    globalDataDesc = new string[0];
                }
                else
                {
                    globalData = new[] 
                {
                    new TypedValue(TimeSpan.FromMilliseconds(globalModelConstructionTimeDouble * 1000), TypeInfo.Seconds),
                    new TypedValue(globalStateCount, TypeInfo.LongInteger),
                    new TypedValue(globalTransitionCount, TypeInfo.LongInteger),
                    new TypedValue(globalChoiceCount, TypeInfo.LongInteger)
                };
                    globalDataDesc = new[]
                    {
                        modelConstructionTimeDescription,
                        stateCountDescription,
                        transitionCountDescription,
                        choiceCountDescription
                    };
                }
                // Progress reaches 1 only when the run was not cancelled, so a cancelled run keeps
                // its last partial progress.
                if (!operationState.CancellationToken.IsCancellationRequested)
                    operationState.Progress = 1f;
                // The group name labels the outer data set, and the property results become its
                // children in output order.
                return new DataSet(job.GroupName, globalData, globalDataDesc, propertyResults.ToArray());
            }
            finally
            {
                // Completion is signalled here even when an exception escapes, so callers waiting
                // on the operation are released.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        ///   Converts tuple of constant names, constant values to a string recognized by PRISM.
        /// </summary>
        /// <param name="constants">The constant name, constant value pairs.</param>
        /// <returns>String representation of the pairs for PRISM.</returns>
        private string ConstantsToString(Tuple<string, string>[] constants)
        {
            // With no constants, {3} in the argument string is empty.
            if (constants == null || constants.Length == 0)
                return string.Empty;

            // Each pair is written as " -const name=value", and the leading space is then removed.
            // For example, (N,3) and (K,2) give "-const N=3 -const K=2".
            var result = new StringBuilder();
            for (var cIndex = 0; cIndex < constants.Length; cIndex++)
                result.Append(" -const ").Append(constants[cIndex].Item1).Append("=").Append(constants[cIndex].Item2);
            if (result.Length > 0)
                result.Remove(0, 1);
            return result.ToString();
        }

        /// <summary>
        ///   Converts the PRISM engine enumeration value to a string that is recognized by PRISM.
        /// </summary>
        /// <param name="engine">The engines to use.</param>
        /// <returns>String representation of the engines for PRISM.</returns>
        private string EngineToString(PrismEngines engine)
        {
            // choose analysis technique
            string result;
            // Flags are tested by masking. Hybrid takes precedence over MTBDD, and sparse is used
            // when neither is set. DigitalClocks takes precedence over Games, and no PTA option is
            // added when neither is set. For example, Hybrid with Games gives "-hybrid -ptamethod
            // games".
            if ((engine & PrismEngines.Hybrid) == PrismEngines.Hybrid)
                result = "-hybrid";
            else if ((engine & PrismEngines.MTBDD) == PrismEngines.MTBDD)
                result = "-mtbdd";
            else
                result = "-sparse";

            // choose PTA engine
            if ((engine & PrismEngines.DigitalClocks) == PrismEngines.DigitalClocks)
                result += " -ptamethod digital";
            else if ((engine & PrismEngines.Games) == PrismEngines.Games)
                result += " -ptamethod games";

            return result;
        }

        #endregion
    }
}
