/*
 * Resolves the single unsigned payload file in a job directory, searching only the top level for
 * names ending in _Payload_unsigned.xml. A blank or nonexistent directory, no match, or several
 * matches each raise ArgumentException, so a caller gets either exactly one path or an exception.
 */
using System;
using System.IO;

namespace FatcaNilReporter.Nil
{
    /// <summary>
    /// 在任务目录中定位唯一的 unsigned Payload。
    /// <para>
    /// 同一目录若存在多个 <c>*_Payload_unsigned.xml</c> 属歧义，直接报错。
    /// </para>
    /// </summary>
    public static class FatcaUnsignedPayloadLocator
    {
        /// <summary>
        /// <paramref name="jobDirectory"/> 下须恰好一个 <c>*_Payload_unsigned.xml</c>（仅顶层，不递归）。
        /// </summary>
        public static string FindUnsignedPayloadXml(string jobDirectory)
        {
            if (string.IsNullOrWhiteSpace(jobDirectory) || !Directory.Exists(jobDirectory))
                throw new ArgumentException("Not a valid directory: " + jobDirectory);

            string[] files = Directory.GetFiles(jobDirectory, "*_Payload_unsigned.xml", SearchOption.TopDirectoryOnly);
            if (files.Length == 0)
                throw new ArgumentException(
                    "No *_Payload_unsigned.xml in directory: " + Path.GetFullPath(jobDirectory));
            if (files.Length > 1)
                throw new ArgumentException(
                    "Multiple *_Payload_unsigned.xml files found (" + files.Length + ").");

            // The path is built from jobDirectory as given, so a relative directory gives a
            // relative path.
            return files[0];
        }
    }
}
