/*
 * Describes a two-table equality join and renders it as an INNER JOIN fragment for a FROM clause.
 * Table and field names pass through MqCenUtils.BracketString, and the second table gets a
 * distinct alias when it is the same table as the first.
 */
using System;
using MqUtilsNET;
using CyneZo;

namespace CyneZo
{
    public class SQLTableJoin {
        private const char SEPARATOR = '.';
        public string Table1 {
            get; set;
        }
        public string Field1 {
            get; set;
        }
        public string Table2 {
            get; set;
        }
        public string Field2 {
            get; set;
        }
        public string Table2Alias {
            // Self-join case: names are compared case-insensitively, so Table1 "Orders" with
            // Table2 "orders" yields the alias "orders_1". Both table names must be non-null,
            // since ToLower is called on each.
            get {
                if (Table1.ToLower() == Table2.ToLower())
                    return Table2 + "_1";
                else
                    return Table2;
            }
        }
        public string Field1WithAlias {
            get {
                return GetFieldWithAlias(Table1, Field1);
            }
        }
        public string Field2WithAlias {
            get {
                return GetFieldWithAlias(Table2Alias, Field2);
            }
        }
        public string GetFrom() {
            // Field2WithAlias uses the alias, so the ON clause refers to the aliased copy of
            // Table2, while Field1 is qualified by Table1's own name.
            return MqCenUtils.BracketString(Table1) +
                SQLClause.INNER_JOIN +
                MqCenUtils.BracketString(Table2) + SQLClause.AS + MqCenUtils.BracketString(Table2Alias) +
                SQLClause.ON +
                Field1WithAlias + " = " + Field2WithAlias;
        }

        public static string GetFieldWithAlias(string table1, string field1) {
            return MqCenUtils.BracketString(table1) + SEPARATOR + MqCenUtils.BracketString(field1);
        }
    }
}
