// SOLIDWORKS stand-in: the swconst enums the add-in uses. Where the add-in states a number (a literal beside
// the constant, a comment) the member has it; the other numbers are the stand-in's own plain choice.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swLoadAddinError_e { swAddinLoaded = 0, swAddinLoadFailed = 1 }
    public enum swFileLoadError_e { swFileNotFoundError = 1, swGenericError = 2 }
    public enum swFileSaveError_e { swGenericSaveError = 1 }
    /// <summary>
    /// Has no members in this stub, unlike the SOLIDWORKS enum.
    /// </summary>
    public enum swFeatureError_e { }
    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    public enum swUserPreferenceStringValue_e { swDefaultTemplatePart, swDefaultTemplateAssembly, swDefaultTemplateDrawing }
    public enum swUserPreferenceIntegerValue_e { swUnitSystem, swUnitsLinear }
    public enum swUserPreferenceOption_e { swDetailingNoOptionSpecified }
    public enum swUserPreferenceToggle_e
    {
        swShowErrorsEveryRebuild, swInputDimValOnCreate, swSketchOverdefiningDimsPromptToSetState, swSketchOverdefiningDimsSetDrivenByDefault,
        swDetailingAutoInsertCenterMarksForHoles, swDetailingAutoInsertCenterMarksForSlots, swDetailingAutoInsertCenterMarksForHolesAsm,
        swDetailingAutoInsertCenterMarksForSlotsAsm, swDetailingAutoInsertCenterLines,
    }
    public enum swUnitSystem_e { swUnitSystem_MMGS = 1, swUnitSystem_IPS = 2 }
    public enum swLengthUnit_e { swMM = 0 }
    public enum swConstrainedStatus_e { swUnderConstrained = 1, swFullyConstrained, swOverConstrained, swNoSolution, swInvalidSolution }
    public enum swSketchSegments_e { swSketchLINE, swSketchARC }
    public enum swConstraintType_e
    {
        swCONSTRAINT_UNKNOWN, swCONSTRAINT_HORIZONTAL, swCONSTRAINT_VERTICAL, swCONSTRAINT_COINCIDENT, swCONSTRAINT_COLINEAR,
        swCONSTRAINT_PERPENDICULAR, swCONSTRAINT_PARALLEL, swCONSTRAINT_TANGENT, swCONSTRAINT_CONCENTRIC, swCONSTRAINT_CORADIAL,
        swCONSTRAINT_SAMELENGTH, swCONSTRAINT_ATMIDDLE, swCONSTRAINT_SYMMETRIC, swCONSTRAINT_FIXED,
    }
    // AddMate's comment: COINCIDENT 0, CONCENTRIC 1, PERPENDICULAR 2, PARALLEL 3, DISTANCE 5, ANGLE 6, LOCK 16.
    public enum swMateType_e { swMATECOINCIDENT = 0, swMATECONCENTRIC = 1, swMATEPERPENDICULAR = 2, swMATEPARALLEL = 3, swMATEDISTANCE = 5, swMATEANGLE = 6, swMATELOCK = 16 }
    public enum swMateAlign_e { swMateAlignALIGNED, swMateAlignANTI_ALIGNED, swMateAlignCLOSEST }
    public enum swMateWidthOptions_e { swMateWidth_Centered }
    public enum swAddMateError_e { swAddMateError_NoError, swAddMateError_IncorrectSelections }
    public enum swInConfigurationOpts_e { swThisConfiguration = 1, swAllConfiguration = 2 }
    public enum swSetValueInConfiguration_e { swSetValue_InThisConfiguration }
    // The add-in reads a driven dimension under both names.
    public enum swDimensionDrivenState_e { swDimensionDriven = 1, swDrivenStateDriven = 1 }
    // Commands.EquationsAndFeatures.cs: 1 linear, DimAngular = 2, DimCount = 3.
    public enum swDimensionParamType_e { swDimensionParamTypeDoubleAngular = 2 }
    public enum swEquationMgrStatus_e { swEquationSolved = 0 }
    public enum swBodyType_e { swSolidBody = 0 }
    public enum swComponentSuppressionState_e { swComponentFullyResolved }
    public enum swEndConditions_e { swEndCondBlind, swEndCondThroughAll, swEndCondUpToNext, swEndCondMidPlane }
    // Chamfer's comment: type 1 angle-distance, 2 distance-distance.
    public enum swChamferType_e { swChamferAngleDistance = 1, swChamferDistanceDistance = 2 }
    public enum swFeatureChamferOption_e { swFeatureChamferTangentPropagation = 1, swFeatureChamferFlipDirection = 2 }
    public enum swSimpleFilletType_e { swConstRadiusFillet }
    public enum swDraftSplitDirection_e { swDraftSplitNeutralPlane }
    public enum swSelectType_e { swSelFACES = 2 }
    public enum swSelectOption_e { swSelectOptionDefault }
    public enum swDeleteSelectionOptions_e { swDelete_Children = 2 }
    public enum swStandardViews_e { swFrontView = 1, swTopView, swRightView, swIsometricView }
    public enum swCustomInfoType_e { swCustomInfoText }
    public enum swCustomPropertyAddOption_e { swCustomPropertyReplaceValue = 1 }
    public enum swCustomInfoAddResult_e { swCustomInfoAddResult_AddedOrChanged }
    public enum swDisplayMode_e { swWIREFRAME, swHIDDEN_GREYED, swHIDDEN, swSHADED, swSHADED_EDGES }
    public enum swDwgPaperSizes_e { swDwgPaperA4size, swDwgPaperA3size, swDwgPaperA2size, swDwgPaperA1size, swDwgPaperA0size }
    public enum swDrawingViewTypes_e
    {
        swDrawingStandardView = 1, swDrawingNamedView, swDrawingRelativeView, swDrawingProjectedView, swDrawingSectionView,
        swDrawingDetailView, swDrawingAuxiliaryView,
    }
    public enum swImportModelItemsSource_e { swImportModelItemsFromEntireModel }
    public enum swInsertAnnotation_e { swInsertDimensionsMarkedForDrawing = 1 }
    public enum swAlignDimensionType_e { swAlignDimensionType_AutoArrange }
    public enum swDetViewStyle_e { swDetViewSTANDARD }
    public enum swDetCircleShowType_e { swDetCircleCIRCLE }
    public enum swBomType_e { swBomType_TopLevelOnly = 1, swBomType_PartsOnly, swBomType_Indented }
    public enum swBOMConfigurationAnchorType_e { swBOMConfigurationAnchor_TopRight }
    public enum swBalloonLayoutType_e { swDetailingBalloonLayout_Square }
}
