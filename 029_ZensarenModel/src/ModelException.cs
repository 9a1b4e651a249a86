/*
 * Message-only exception that History throws when refusing a step, undo or redo.
 */
namespace Zensaren.Model;

public class ModelException(string message) : Exception(message);
