/*
 * Tests SharerInfo, which fills an ini-shaped template by replacing {Kind|args} placeholders with
 * values read from the system. It also tests SharerInfoParamParser, which checks a template before
 * use. The placeholders cover environment variables, a file's version, a numbered line of a text
 * file, an ini value and a registry value. They can nest: an Environment placeholder supplies the
 * ini path. Registry reads go through ISystemInfoHelper, and the nested Registry class answers a
 * single key and value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Client.Interfaces;
using Common.Client.Models;
using Xunit;

namespace CommonClient.Tests.Jobs
{
    public class SharerInfoTests
    {
        /// <summary>
        /// Returns a value only for that key path and value name, and null for anything else.
        /// </summary>
        private class Registry : ISystemInfoHelper
        {
            public string GetRegistryValue(string keyPath, string valueName)
            {
                return keyPath == @"HKEY_LOCAL_MACHINE\Software\Test" && valueName == "Owner" ? "Registry owner" : null;
            }
        }

        [Fact]
        public void TemplateParamsAreComputedFromTheSystem()
        {
            // The files are created in a fresh temporary folder, and the environment variables
            // point at them.
            var directory = Directory.CreateTempSubdirectory().FullName;
            var iniPath = Path.Combine(directory, "app.ini");
            File.WriteAllText(iniPath, "[Section]\r\nKey=From ini\r\n", Encoding.Unicode);
            var textPath = Path.Combine(directory, "notes.txt");
            File.WriteAllLines(textPath, new[] { "first", "second" });
            var dllPath = typeof(Newtonsoft.Json.JsonConvert).Assembly.Location;
            Environment.SetEnvironmentVariable("RS_TEST_USER", "alice");
            Environment.SetEnvironmentVariable("RS_TEST_INI", iniPath);

            // Each template line exercises one placeholder kind. FileLine counts from 1, so index
            // 2 yields the second line. The Missing line shows that an unset variable becomes an
            // empty string between the literal brackets.
            var template = "[Computer]\r\n" +
                           "User={Environment|RS_TEST_USER}\r\n" +
                           $"Version={{FileVersion|{dllPath}}}\r\n" +
                           $"Line={{FileLine|{textPath}|2}}\r\n" +
                           "Setting={Ini|{Environment|RS_TEST_INI}|Section|Key}\r\n" +
                           @"Registry={Registry|HKEY_LOCAL_MACHINE\Software\Test|Owner}" + "\r\n" +
                           "Missing=[{Environment|RS_TEST_NOT_SET}]\r\n";

            var sharerInfo = new SharerInfo(template, new Registry());

            var section = Assert.Single(sharerInfo.sharerInfoSections);
            Assert.Equal("Computer", section.Name);
            var values = new Dictionary<string, string>(section.SharerInfoSectionParam);
            Assert.Equal("alice", values["User"]);
            Assert.StartsWith("13.0.", values["Version"]);
            Assert.Equal("second", values["Line"]);
            Assert.Equal("From ini", values["Setting"]);
            Assert.Equal("Registry owner", values["Registry"]);
            Assert.Equal("[]", values["Missing"]);
            // The longest key is Registry, with 8 characters.
            Assert.Equal(8, section.GetMaxKeyLength());
            Directory.Delete(directory, true);
        }

        [Fact]
        public void TemplateFormatIsChecked()
        {
            // A valid template gives true and an empty error string.
            Assert.True(SharerInfoParamParser.IsValidFormat("[S]\r\nK={Environment|PATH}\r\n", out var noError));
            Assert.Equal(string.Empty, noError);

            // Both bad placeholders, an unknown kind and a file that does not exist, appear in the
            // one error message.
            Assert.False(SharerInfoParamParser.IsValidFormat("[S]\r\nK={Unknown|x}\r\nL={FileLine|/no/such/file|1}\r\n", out var error));
            Assert.Contains("{Unknown|x}", error);
            Assert.Contains("{FileLine|/no/such/file|1}", error);

            // A registry path under HKEY_CURRENT_USER fails the check.
            Assert.False(SharerInfoParamParser.IsValidFormat(@"[S]" + "\r\nK={Registry|HKEY_CURRENT_USER\\X|Y}\r\n", out _));
            // A lone closing brace in a value is plain text, not a placeholder.
            Assert.True(SharerInfoParamParser.IsValidFormat("[S]\r\nK=a}b\r\n", out _));
            // A section header without its closing bracket fails the ini parse and is reported
            // with that phrase.
            Assert.False(SharerInfoParamParser.IsValidFormat("[S\r\nK=V\r\n", out var iniError));
            Assert.Contains("cannot parse as an ini file", iniError);

            // A missing file gives false together with an empty data object rather than null.
            Assert.False(SharerInfoParamParser.TryReadIniFile("/no/such/file.ini", out var data));
            Assert.Empty(data.Sections);
        }
    }
}
