/*
 * Enumerates the rows of a DataSet's first table, handing out each as a new VNDataRow. The object
 * is its own enumerator: GetEnumerator replaces the shared row enumerator and returns this, so two
 * enumerations running at once share one position. With no DataSet or no tables, the loop yields
 * nothing and Count is 0.
 */
using System.Collections;
using System.Data;

namespace CyneZo {
    public class VNDataRowCollection : IEnumerable, IEnumerator {
        private IEnumerator _enumerator;
        private DataRowCollection _drc;

        public VNDataRowCollection(DataSet ds) {
            if (ds != null) {
                if (ds.Tables.Count > 0) {
                    _drc = ds.Tables[0].Rows;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            if (_drc != null) {
                _enumerator = _drc.GetEnumerator();
            }
            return this;
        }

        object IEnumerator.Current {
            get {
                VNDataRow vndr = new VNDataRow((DataRow)_enumerator.Current);
                return vndr;
            }
        }
        bool IEnumerator.MoveNext() {
            bool res = false;
            res = _enumerator != null && _enumerator.MoveNext();
            return res;
        }

        void IEnumerator.Reset() {
            // Requires GetEnumerator to have run on a collection that has a table.
            _enumerator.Reset();
        }

        public int Count {
            get {
                int count = 0;
                if (_drc != null) {
                    count = _drc.Count;
                }

                return count;
            }
        }
    }
}
