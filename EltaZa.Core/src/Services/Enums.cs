/*
 * Declares the option sets that services choose among: PDF categories, photo naming patterns,
 * interface languages, image conversion targets, and rename mode, case and date styles.
 * Declaration order gives each member its underlying integer, starting at zero.
 */
using System;

namespace EltaZa.Core.Services;

public enum PDFCategory
{
    Invoice,
    Certificate,
    BankStatement,
    Resume,
    Presentation,
    Ebook,
    General
}

public enum PhotoNamingFormat
{
    DateOnly,      // 2026-05-18.jpg
    PrefixDate,    // Receipt_2026-05-18.jpg
    DateSuffix,    // 2026-05-18_Receipt.jpg
    OriginalName   // IMG_1234.jpg
}

/// <summary>
/// System is member zero, so it is the value of an unset AppLanguage.
/// </summary>
public enum AppLanguage
{
    System,
    En,
    Fr,
    Es,
    De,
    It,
    Pt,
    Nl,
    Pl,
    Ru,
    Ja,
    Ko,
    ZhHans,
    ZhHant,
    Ar,
    Tr,
    Hi,
    Id,
    Vi,
    Th,
    Uk,
    Cs,
    Hu,
    Ro,
    El,
    Fa
}

public enum TargetImageFormat
{
    Jpg,
    Png,
    Webp,
    Bmp,
    Tiff,
    Gif,
    Pdf,
    Ico
}

public enum PowerRenameMode
{
    Replace,
    Format
}

public enum PowerRenameCaseMode
{
    Keep,
    Lowercase,
    Uppercase,
    TitleCase
}

public enum PowerRenameDateFormat
{
    IsoDate,
    CompactDate,
    DateAndTime,
    DayMonthYear,
    YearOnly
}
