console.log("EvriTia web example");
