/*
 * Supplies only the certificate presenter, built fresh on each call with a signature provider,
 * certificate view and help presenter; the other members throw NotSupportedException.
 */
namespace jalreRel.InterfaceImpl
{
    internal class ApplicationController : eDeklaracje.Common.IApplicationController
    {
        public eDeklaracje.Entities.TaxPayer CurrentTaxPayer
        {
            get
            {
                // Any read throws, so nothing may query the current taxpayer through this
                // controller.
                throw new System.NotSupportedException();
            }
        }


        public T GetPresenter<T>() where T : class
        {
            // Compares against the exact interface type, so asking for the concrete presenter
            // class or any other type falls through to null.
            if (typeof(T) == typeof(Krs.Presentation.Module.CertyficatePres.ICertyficatePresenter))
                return new Krs.Presentation.Module.CertyficatePres.CertyficatePresenter(
                    new DigitalSignatureProvider(new Krs.Model.DigitalSignatureProvider(new ExceptionLogger())),
                    new Krs.Presentation.Module.CertyficatePres.CertificateView(),
                    new Krs.Presentation.Module.HelpPres.HelpPresenter()
                    ) as T;

            return null;
        }

        public T GetPresenter<T>(params object[] parameters) where T : class
        {
            throw new System.NotSupportedException();
        }

        public void SetLastUsedModule(string module)
        {
            throw new System.NotSupportedException();
        }
    }
}
