/*
 * Holds a system user-defined field's type id, name and per-object-type mandatory flags, and
 * decides from them whether the field is required for a given company, contact, individual, case
 * or opportunity.
 */
using Valraria.Data;

namespace MaxMobileDataService {
    public class SystemUdf {
        public int m_typeId;
        public bool m_bMandatoryCompany;
        public bool m_bMandatoryContact;
        public bool m_bMandatoryIndividual;
        public bool m_bMandatoryCase;
        public bool m_bMandatoryOpportunity;

        // Backward compatibility--but UDF CODE is preferable as a lookup to UDF name --
        // it's technically a unique identifier
        public string m_name;

        /// <summary>
        /// Every mandatory flag starts false, so the field is required for nothing until the public
        /// flags are set.
        /// </summary>
        public SystemUdf(int typeId, string name) {
            m_typeId = typeId;
            m_name = name;
            m_bMandatoryCompany = false;
            m_bMandatoryContact = false;
            m_bMandatoryIndividual = false;
            m_bMandatoryCase = false;
            m_bMandatoryOpportunity = false;
        }

        /// <summary>
        /// Checks whether the system udf is mandatory
        /// </summary>
        /// <param name="a">AbMxObject</param>
        /// <param name="bForCaseSolution">Flag for case</param>
        /// <returns>true/false</returns>
        public bool IsMandatoryFor(MxAbObject a, bool bForCaseSolution) {
            // Object types are tested in order, and the first flagged match decides. For cases,
            // type ids 800001 and 800002 are required only when bForCaseSolution is true. For
            // opportunities, type id 800000 is not required while Status is 0, 1 or 2, so status 1
            // gives false and status 3 gives true. An object with no flagged type gives false.
            if (a is Company && m_bMandatoryCompany) {
                return true;
            }
            if (a is Contact && m_bMandatoryContact) {
                return true;
            }
            if (a is Individual && m_bMandatoryIndividual) {
                return true;
            }
            if (a is CSCase && m_bMandatoryCase) {
                if (m_typeId == 800001 || m_typeId == 800002) {
                    return bForCaseSolution;
                }
                return true;
            }
            if (a is Opportunity && m_bMandatoryOpportunity) {
                Opportunity o = (Opportunity)a;
                if (o.Status.Value == 0 || o.Status.Value == 1 || o.Status.Value == 2) {
                    if (m_typeId == 800000) {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
    }
}
