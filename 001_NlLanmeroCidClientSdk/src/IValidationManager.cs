/*
 * Starts validation of one request and returns an ID, with events for finished and cancelled
 * validations.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public interface IValidationManager 
    {
        event ValidationCancelledEventHandler ValidationActionCancelled;

        event ValidationFinishedEventHandler ValidationActionFinished;

        Guid Validate(ValidationRequest validationRequest);
    }
}
