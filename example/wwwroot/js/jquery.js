/* jquery.js */ var jQuery = {};
