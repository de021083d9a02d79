// the tests reach the library's internal classes (BelbevikProject, Scene2, S3Sample) that carry its jobs
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
