/*
 * xUnit checks for three library pieces. The first covers how Configs derives folders, engine
 * name, title and font. The second covers whether MethodLogAspect writes numbered ENTRY and EXIT
 * lines to standard error only while Logger's static flag is on. The third covers
 * StringExt.ElementAt indexing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BrilaLix.Common;
using BrilaLix.hyperDroid.Common;
using Microsoft.Win32;
using PostSharp.Aspects;
using Xunit;

namespace BrilaLix.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ConfigsWorksOutFoldersNamesTitleAndFont()
        {
            // This folder has no backslashes, so it is taken whole and the engine name falls back.
            string programDir = AppDomain.CurrentDomain.BaseDirectory;
            Assert.Equal(programDir + "\\Data", Configs.getProgamDataDir());
            Assert.Equal(programDir + "\\Engine", Configs.getProgramDir());
            Assert.Equal("51mnq_0001", Configs.getEngineName());

            // An empty Title is expected to give the same fallback as the null key checked after
            // this block.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\BrilaLixTests\Title"))
            {
                key.SetValue("Title", "Pie64");
                Assert.Equal("Pie64", Configs.getEngineTitle(key));
                key.SetValue("Title", "");
                Assert.Equal("烈风版", Configs.getEngineTitle(key));
            }
            Assert.Equal("烈风版", Configs.getEngineTitle(null));
            Assert.Equal("微软雅黑", Configs.FontName);
        }

        [Fact]
        public void MethodLogAspectLogsNumberedEntryAndExitOnlyWhenEnabled()
        {
            // Standard error is swapped for a StringWriter to capture the aspect's output. The
            // finally block restores it and clears the static flag so later tests start with
            // logging off.
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                MethodLogAspect aspect = new MethodLogAspect();
                MethodExecutionArgs args = new MethodExecutionArgs();
                aspect.OnEntry(args);
                aspect.OnExit(args);
                Assert.Equal("", log.ToString());

                Logger.s_EnableMethodEntryExitLogging = true;
                aspect.OnEntry(args);
                aspect.OnExit(args);
            }
            finally
            {
                Logger.s_EnableMethodEntryExitLogging = false;
                Console.SetError(error);
            }

            // The group captures the entry line's number, and the exit line must carry the same
            // number, which pairs the two calls.
            Match entry = Regex.Match(log.ToString(), @"ENTRY (\d+) +at BrilaLix\.Tests\.LibraryTests\.MethodLogAspectLogsNumberedEntryAndExitOnlyWhenEnabled");
            Assert.True(entry.Success, log.ToString());
            Assert.Contains("EXIT " + entry.Groups[1].Value + " ", log.ToString());
        }

        [Fact]
        public void StringExtElementAtGivesTheCharacterAndThrowsPastTheEnd()
        {
            Assert.Equal('i', StringExt.ElementAt("Lix", 1));
            // Index 3 equals the length of "Lix", the first position past the end.
            Assert.Throws<IndexOutOfRangeException>(() => StringExt.ElementAt("Lix", 3));
        }
    }
}
