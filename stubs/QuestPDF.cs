// Stand-in for QuestPDF, which no reachable package registry serves. NovaScanner.2.cs imports
// these three namespaces but calls nothing in them, so they are declared empty.
namespace QuestPDF.Fluent { }
namespace QuestPDF.Helpers { }
namespace QuestPDF.Infrastructure { }
