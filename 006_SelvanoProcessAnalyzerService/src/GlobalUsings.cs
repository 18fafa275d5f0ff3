// The controllers call the members of Service.Utils unqualified (Core, ProcessCoreInterfaceCall, GetUserId...).
global using static Selvano.ProcessAnalyzer.Service.Utils;
