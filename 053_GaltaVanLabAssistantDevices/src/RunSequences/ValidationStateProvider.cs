/*
 * Holds validation state behind IValidationStateProvider: the current error container, the
 * validation type, and a required Windows Forms ErrorProvider fixed at construction.
 */
using System;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    public class ValidationStateProvider : IValidationStateProvider
    {
        /// <summary>
        /// Starts as a container built with two null arguments so CurrentErrors is never null; the
        /// setter also rejects null.
        /// </summary>
        ValidationErrorsContainer m_currentErrors = new ValidationErrorsContainer( null, null );
        
        ValidationType m_validationType;

        ErrorProvider m_errorProvider;

        /// <summary>
        /// ErrorProvider has no setter, so the one given here stays for the object's lifetime.
        /// </summary>
        public ValidationStateProvider( ErrorProvider errorProvider)
        {
            if( errorProvider == null )
            {
                throw new ArgumentNullException( "errorProvider" );
            }

			m_errorProvider = errorProvider;

        }

        #region IValidationStateProvider Members

        public ValidationErrorsContainer CurrentErrors
        {
            get
            {
                return m_currentErrors;
            }

            set
            {
                if( value == null )
                {
                    throw new ArgumentNullException( "value" );
                }

                // Assigning the same instance leaves the field untouched, and there is no change
                // notification either way.
                if( m_currentErrors != value )
                {
                    m_currentErrors = value;
                }
            }
        }

        public ValidationType ValidationType
        {
            get
            {
                return m_validationType;
            }
            set
            {
                if( m_validationType != value )
                {
                    m_validationType = value;
                }
            }
        }

        public ErrorProvider ErrorProvider
        {
            get
            {
                return m_errorProvider;
            }
        }

        #endregion
    }
}
