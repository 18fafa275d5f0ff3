/*
 * Defines three named constants, Model, View and Project, with explicit values 0, 1 and 2.
 */
using System.Security.Cryptography;

namespace Selvano.Utils
{
    public enum PermissionObjectType
    {
        Model = 0,

        View = 1,

        Project = 2,
    }
}
