/*
 * Checks TechnologyReqTree deserialization against sample files: each N.json in the samples
 * directory is paired with N.txt holding either the expected Expression() string or the word
 * EXCEPTION. JSONDeserialize walks every sample and reports failure if any fails, while TestSingle
 * checks one pair.
 */
using Empires.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace Empires.Test.Tests
{
    static internal class TTechnologyReqTree
    {
        private const string Directory = @".\Assets\Test\Samples\TechnologyReqTree";

        static public Result JSONDeserialize()
        {
            Result result = Result.Succeeded;

            DirectoryInfo directoryInfo = new DirectoryInfo(Directory);
            FileInfo[] fileInfos = directoryInfo.GetFiles("*.json");

            // Every sample runs even after a failure, and result keeps the last non-success; an
            // empty directory yields Succeeded.
            foreach (FileInfo fileInfo in fileInfos)
            {
                string number = Path.GetFileNameWithoutExtension(fileInfo.Name);
                try
                {
                    Result singleResult = TestSingle(fileInfo.DirectoryName, number);
                    if (singleResult != Result.Succeeded)
                    {
                        Debug.Test("Failed to test {0}", number);
                        result = singleResult;
                    }
                }
                catch (Exception e)
                {
                    Debug.Test("Failed to test {0}. {1}", number, e);
                    result = Result.Failed;
                }
            }

            return result;
        }

        private static Result TestSingle(string directory, string number)
        {
            Result result = Result.Succeeded;
            string jsonfile = Path.Combine(directory, number + ".json");
            // Compared exactly, so stray whitespace or a trailing newline in the .txt makes the
            // case fail.
            string expectedExpression = File.ReadAllText(Path.Combine(directory, number + ".txt"));

            TechnologyReqTree deserialized = new TechnologyReqTree();
            using (StreamReader streamReader = File.OpenText(jsonfile))
            using (var jsonReader = new JsonTextReader(streamReader))
            {
                JToken jToken = JToken.Load(jsonReader);
                try
                {
                    deserialized.Deserialize(jToken);
                    // Deserialize returned normally although the sample expected it to reject the
                    // input.
                    if (expectedExpression == "EXCEPTION")
                    {
                        result = Result.Failed;
                        Debug.Test("Expected an exception");
                    }
                }
                catch (InvalidTechnologyReqTree)
                {
                    // Only the expected rejection is swallowed; otherwise the exception reaches
                    // JSONDeserialize, which logs it and marks failure.
                    if (expectedExpression != "EXCEPTION")
                        throw;
                }
            }

            // Expression is compared only for samples that expect success.
            if (expectedExpression != "EXCEPTION")
            {
                string expression = deserialized.Expression();
                if (expression != expectedExpression)
                {
                    result = Result.Failed;
                    Debug.Test("Expected: `{0}', Obtained: `{1}'", expectedExpression, expression);
                }
            }

            return result;
        }
    }
}
