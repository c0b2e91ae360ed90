// Stand-in for the programmer host's framework: the error codes that the driver names.
namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        UnknownError,
        AccessError,
        ALGO_EXEC_HARDWARE,
        ApiErrorClearDioDaq,
        AssertionValidationFailed,
        CmndFailedExecution,
        EraseFail,
        EraseVerifyFailed,
        FlashOper_Program_Flash_Failed,
        FlashOper_Read_Flash_Failed,
        FlashOper_Verify_Flash_Failed,
        IOSizeNotCorrect,
        ProgramFail,
        ReadFail,
        VerifyError
    }
}
