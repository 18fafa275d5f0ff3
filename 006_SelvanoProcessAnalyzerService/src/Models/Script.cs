/*
 * Holds one script record as plain public fields; Id and ProjectId are nullable, so either may be
 * absent.
 */
using System;

namespace Selvano.ProcessAnalyzer.Service.Models;

public class Script
{
    public Int64? Id;
    public Int64? ProjectId;
    public string Name;
    public object Configuration;
    public string Description;
    public string Code;
    public string Language;
    public string McpPrimitiveType;
}
