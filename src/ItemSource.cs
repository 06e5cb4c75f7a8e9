/*
 * Lists three item sources, Official, All and Quality, as a plain enum.
 */
namespace CommandQueue;

internal enum ItemSource { Official, All, Quality }
